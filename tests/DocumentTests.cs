using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test builds its own site from Documents and disposes it, so no test sees another's
    /// writes.
    /// </summary>
    public class DocumentTests
    {
        /// <summary>
        /// Folder DEMO: D1 waits for JDOE (level 1) then ANNA (level 2) in circuit FIN; D2 was
        /// validated by JDOE; D3 refused by JDOE; D4, in circuit ONE, waits for JDOE and CARL
        /// (level 1) then ANNA (level 2).
        /// </summary>
        private static Site Documents()
        {
            var site = new Site();
            // The due date is relative to today and is bound as :p0 in the AC_CHISTO row, so the
            // due-day count asserted later does not drift with the calendar.
            string due = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
            Site.Sql(site.Folder, "INSERT INTO AC_COMPAN VALUES ('SUP1', 'Supplier One', 'sup1@example.test'), ('SUP2', 'Supplier Two', '');"
                + "INSERT INTO AC_TABLES VALUES ('APPCIRCUIT', 'FIN', 'Finances', 'Financiën', '', 2), ('APPCIRCUIT', 'ONE', 'Un seul', '', 'ONE', 2);"
                + "INSERT INTO DM_DOC (DOCID, FILENAME, PATH, STATUS, APPCIRCUITID, CID, APPCOMMENTS, DOCFTCONTENT, CURRENTAPPLEVEL, PRIVATE) VALUES"
                + " ('D1', 'inv1.pdf', 'docs\\', 'W', 'FIN', 'SUP1', CAST('Urgent office chairs' AS BLOB), '', 1, 0),"
                + " ('D2', 'inv2.pdf', 'docs\\', 'V', 'FIN', 'SUP2', NULL, 'paper', 2, 0),"
                + " ('D3', 'inv3.pdf', 'docs\\', 'R', 'FIN', 'SUP2', NULL, '', 1, 0),"
                + " ('D4', 'inv4.pdf', 'docs\\', 'W', 'ONE', 'SUP1', NULL, '', 1, 0);"
                + "INSERT INTO DM_DOCAPPUSRSTATUS (DOCID, CREATEDBY, STATUS, APPLEVEL) VALUES ('D1', 'JDOE', 'W', 1), ('D1', 'ANNA', 'W', 2),"
                + " ('D2', 'JDOE', 'V', 1), ('D3', 'JDOE', 'R', 1), ('D4', 'JDOE', 'W', 1), ('D4', 'CARL', 'W', 1), ('D4', 'ANNA', 'W', 2);"
                + "INSERT INTO DM_DOCTRACE VALUES ('T1', 'D1', 'C', CAST('Please check' AS BLOB), '2026-01-02 10:00:00', 'ANNA', '');"
                + "INSERT INTO DM_INVDOC VALUES ('D1', 'ACH', '2026', 12);"
                + "INSERT INTO AC_CHISTO VALUES ('ACH', '2026', 12, 1, 'ACH', '', 'SUP1', 2026, 12, '2026-12-01', :p0, 'int', 'ext', 'EUR', -121, -121, 1.5, 2, NULL);"
                + "INSERT INTO AC_AHISTO VALUES ('ACH', '2026', 12, 1, 'SUP', 'SUP1', -121, NULL, NULL, NULL, ''), ('ACH', '2026', 12, 2, 'GEN', '604000', 100, 100, 21, 0, 'V21');"
                + "ALTER TABLE AC_COHIST ADD COLUMN cost_PROJ CHAR; INSERT INTO AC_COHIST VALUES ('ACH', '2026', 12, 2, '604000', 100, 'P1');"
                + "INSERT INTO AC_ACCOUN VALUES ('604000', 'Purchases'); INSERT INTO AC_VAT VALUES ('V21', '21', '', 21, 'VAT 21%');"
                + "INSERT INTO AC_CODEF VALUES ('PROJ', 'Project', 1); INSERT INTO AC_COSECT VALUES ('PROJ', 'P1', 'Project one');"
                + "INSERT INTO AC_ACTCFG VALUES (1, 1)", due);
            // Only D1 gets a file on disk. The PDF and mail tests compare against this exact text.
            File.WriteAllText(Path.Combine(site.Dms, "docs", "inv1.pdf"), "%PDF-1.4 invoice one");
            return site;
        }

        private static JToken Leaves(string tree)
        {
            // The root's children are supplier nodes, and each supplier's children are document
            // leaves.
            return JObject.Parse(tree)["children"];
        }

        [Fact]
        public void TreeListsTheDocumentsThatWaitForTheUser()
        {
            using (var site = Documents())
            {
                string access = "/file/tree?access=true&pcid=JDOE&folder=DEMO&docId=D1&cd=" + site.AccessCode("jdoe", "secret", "D1");
                // With only the waiting filter on, D1 and D4 remain. Both are SUP1's and both wait
                // for JDOE at level 1, so SUP2 does not appear at all.
                JToken suppliers = Leaves(site.Send(access + "&todo=true&filterW=true&filterV=false&filterR=false").Body);
                Assert.Equal("SUP1 (Supplier One)", (string)suppliers.Single()["text"]);
                JToken d1 = suppliers[0]["children"][0];
                Assert.Equal(new[] { "D1", "D4" }, suppliers[0]["children"].Select(leaf => (string)leaf["guid"]));
                // The name joins journal, year and number from DM_INVDOC with the AC_CHISTO date:
                // ACH, 2026, 12 and '2026-12-01' give "ACH - 2026 - 12 - 01/12/2026".
                Assert.Equal(new[] { "W", "W", "tree-leaf-WAITING", "Finances", "true", "1", "ACH - 2026 - 12 - 01/12/2026" },
                    new[] { "status", "userstatus", "iconCls", "circuitName", "focus", "nbrDueDays", "name" }.Select(key => (string)d1[key]));
                // This text comes from ANNA's seeded trace T1, whose comment is stored as a blob.
                Assert.Contains("Anna Smith (ANNA)&nbsp;Commentaire</p><p class='comment'>&nbsp;Please check", (string)d1["comment"]);

                // CIRCUIT=FIN drops D4. With all three statuses on, the leaves run SUP1 (D1) and
                // then SUP2 (D2, D3).
                JToken all = Leaves(site.Send(access + "&todo=true&filterW=true&filterV=true&filterR=true&filterText=CIRCUIT%3DFIN").Body);
                Assert.Equal(new[] { "D1", "D2", "D3" }, all.SelectMany(supplier => supplier["children"]).Select(leaf => (string)leaf["guid"]));
                // all[1] is SUP2, holding the validated D2 and the refused D3.
                Assert.Equal(new[] { "tree-leaf-VALID", "tree-leaf-REFUSE" }, all[1]["children"].Select(leaf => (string)leaf["iconCls"]));

                // "chairs" occurs only in D1's APPCOMMENTS, which is a blob, so this search has to
                // read blob text.
                JToken found = Leaves(site.Send(access + "&todo=true&filterText=GLOBAL%3Dchairs").Body);
                Assert.Equal("D1", (string)found.Single()["children"].Single()["guid"]);
                // With every filter off, the answer is still a root with an empty children list,
                // not an empty body.
                Assert.Equal("{\"text\":\"files\",\"children\":[]}", site.Send(access + "&todo=true&filterW=false&filterV=false&filterR=false").Body);

                // Without access=true the body is empty.
                Assert.Equal("", site.Send("/file/tree?pcid=JDOE&folder=DEMO&todo=true").Body);
                // With access but no cd code the body is empty.
                Assert.Equal("", site.Send("/file/tree?access=true&pcid=JDOE&folder=DEMO&docId=D1&todo=true").Body);
                // A code made for JDOE on D1 fails under another pcid, so the code binds both the
                // user and the document.
                Assert.Equal("", site.Send(access.Replace("pcid=JDOE", "pcid=ANNA") + "&todo=true").Body);
            }
        }

        [Fact]
        public void AcceptAndRefuseMoveTheDocumentThroughItsLevels()
        {
            using (var site = Documents())
            {
                // JDOE settles level 1 of D1. His own row turns V and the document moves on with
                // status P.
                JObject accepted = JObject.Parse(site.Send("/file/accept?docId=D1&pcid=JDOE&folder=DEMO&comment=ok&bckuser=&pressed=true").Body);
                Assert.Equal(("D1", "P", "V", "ok"), ((string)accepted["guid"], (string)accepted["status"], (string)accepted["userstatus"], (string)accepted["commentUser"]));
                Assert.Contains("John Doe (JDOE)&nbsp;Le document a été validé</p><p class='comment'>&nbsp;ok", (string)accepted["comment"]);
                // "P2" means D1 now waits at level 2, where only ANNA remains.
                Assert.Equal("P2", Site.Sql(site.Folder, "SELECT STATUS || CURRENTAPPLEVEL FROM DM_DOC WHERE DOCID = 'D1'"));
                // The accept leaves exactly one trace by JDOE, with action V.
                Assert.Equal("V", Site.Sql(site.Folder, "SELECT GROUP_CONCAT(ACTIONID) FROM DM_DOCTRACE WHERE DOCID = 'D1' AND CREATEDBY = 'JDOE'"));

                // A single refusal at level 2 sets the whole document to R.
                JObject refused = JObject.Parse(site.Send("/file/refuse?docId=D1&pcid=ANNA&folder=DEMO&comment=no&pressed=true").Body);
                Assert.Equal(("R", "R"), ((string)refused["status"], (string)refused["userstatus"]));
                Assert.Equal("R", Site.Sql(site.Folder, "SELECT STATUS FROM DM_DOC WHERE DOCID = 'D1'"));

                // Circuit ONE: ANNA, JDOE's backup, validates for him; one validation ends level 1,
                // and her own waiting row at level 2 is settled too.
                JObject byBackup = JObject.Parse(site.Send("/file/accept?docId=D4&pcid=JDOE&folder=DEMO&comment=&bckuser=ANNA&pressed=true").Body);
                Assert.Equal("V", (string)byBackup["status"]);
                // Level 1 ends by the backup's validation and ANNA's level-2 row is settled with
                // it. No level is left, so the level passes to 3 and the status is V.
                Assert.Equal("V3", Site.Sql(site.Folder, "SELECT STATUS || CURRENTAPPLEVEL FROM DM_DOC WHERE DOCID = 'D4'"));
                // CARL stays W because one validation ends level 1 of circuit ONE. JDOE's row
                // records ANNA as BACKUP.
                Assert.Equal("ANNA:V:,CARL:W:,JDOE:V:ANNA", Site.Sql(site.Folder,
                    "SELECT GROUP_CONCAT(CREATEDBY || ':' || STATUS || ':' || IFNULL(BACKUP, '')) FROM (SELECT * FROM DM_DOCAPPUSRSTATUS WHERE DOCID = 'D4' ORDER BY CREATEDBY)"));
            }
        }

        [Fact]
        public void CommentIsStoredAndTraced()
        {
            using (var site = Documents())
            {
                // %7BCR%7D decodes to "{CR}". commentUser echoes it as sent, the HTML comment
                // shows it as <br />, and the stored blob holds a newline.
                JObject tree = JObject.Parse(site.Send("/file/comment?docId=D1&pcid=ANNA&folder=DEMO&comment=see%7BCR%7Dnotes&bckuser=").Body);
                Assert.Equal("see{CR}notes", (string)tree["commentUser"]);
                Assert.Contains("Anna Smith (ANNA)&nbsp;Commentaire</p><p class='comment'>&nbsp;see<br />notes", (string)tree["comment"]);
                Assert.Equal("see\nnotes", Encoding.UTF8.GetString((byte[])Site.Sql(site.Folder, "SELECT COMMENTS FROM DM_DOCAPPUSRSTATUS WHERE DOCID = 'D1' AND CREATEDBY = 'ANNA'")));
                // Two traces: the seeded T1 and the one this comment adds.
                Assert.Equal(2L, Site.Sql(site.Folder, "SELECT COUNT(*) FROM DM_DOCTRACE WHERE DOCID = 'D1' AND ACTIONID = 'C'"));
            }
        }

        [Fact]
        public void PdfAnswersTheDocumentsFileOrANotice()
        {
            using (var site = Documents())
            {
                // D5 is an XML file, D6 is a private document in an archive, and D7 names a file
                // that is never written.
                Site.Sql(site.Folder, "INSERT INTO DM_DOC (DOCID, FILENAME, PATH, PRIVATE) VALUES ('D5', 'inv5.xml', 'docs\\', 0), ('D6', 'inv6.zip', 'docs\\', 1), ('D7', 'gone.pdf', 'docs\\', 0)");
                // The PDF sits base64-encoded inside the XML. The served body must be the decoded
                // bytes.
                File.WriteAllText(Path.Combine(site.Dms, "docs", "inv5.xml"), "<Invoice><cbc:EmbeddedDocumentBinaryObject xmlns:cbc=\"urn:x\">" + Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-embedded")) + "</cbc:EmbeddedDocumentBinaryObject></Invoice>");
                // The private document's archive is password-protected, yet the served body is the
                // inner PDF itself.
                using (var zip = new Ionic.Zip.ZipFile { Password = "zipkey" })
                {
                    zip.AddEntry("inner.pdf", Encoding.ASCII.GetBytes("%PDF-private"));
                    zip.Save(Path.Combine(site.Dms, "docs", "inv6.zip"));
                }

                var pdf = site.Send("/file/pdf?docId=D1&folder=DEMO&type=ok");
                Assert.Equal((HttpStatusCode.OK, "%PDF-1.4 invoice one"), pdf);
                Assert.Equal("%PDF-embedded", site.Send("/file/pdf?docId=D5&folder=DEMO&type=ok").Body);
                Assert.Equal("%PDF-private", site.Send("/file/pdf?docId=D6&folder=DEMO&type=ok").Body);
                string missing = site.Send("/file/pdf?docId=D7&folder=DEMO&type=ok").Body;
                string noAccess = site.Send("/file/pdf?docId=D1&folder=DEMO&type=noaccess").Body;
                Assert.StartsWith("%PDF", missing);
                Assert.StartsWith("%PDF", noAccess);
                // A missing file and a refused access both answer a PDF. Their lengths differ, so
                // they are two different notices.
                Assert.NotEqual(missing.Length, noAccess.Length);
            }
        }

        [Fact]
        public void SendMailSendsTheDocumentThroughTheDefaultAccount()
        {
            using (var site = Documents())
            {
                // Port 0 lets the system pick a free port, which is then stored as the mail
                // account's port through :p0.
                var smtp = new TcpListener(IPAddress.Loopback, 0);
                smtp.Start();
                Site.Sql(site.Common, "INSERT INTO MAILACCT VALUES (1, 1, '127.0.0.1', :p0, 'approval@example.test', 0, '')", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString());
                var received = new StringBuilder();
                // A minimal SMTP peer: it greets with 220, answers 250 to each command, answers
                // 354 to DATA and then reads up to a lone ".", and answers 221 to QUIT. Every line
                // it receives is kept.
                var server = new Thread(() =>
                {
                    using (var client = smtp.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 test");
                        for (string line; (line = reader.ReadLine()) != null;)
                        {
                            received.AppendLine(line);
                            string verb = line.Split(' ')[0].ToUpper();
                            if (verb == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                for (string data; (data = reader.ReadLine()) != "."; received.AppendLine(data)) { }
                            }
                            writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 ok");
                            if (verb == "QUIT") break;
                        }
                    }
                });
                server.Start();

                var sent = site.Send("/file/sendmail?pcid=JDOE&docid=D1&folder=DEMO", Site.Form("mailTo", "boss@example.test", "mailSubject", "Invoice D1", "mailBody", "Please see"));
                // The wait is capped at ten seconds so a stalled exchange cannot hang the test.
                // received is read only after this join.
                server.Join(10000);
                smtp.Stop();
                Assert.Equal(HttpStatusCode.OK, sent.Status);
                Assert.Contains("Le courriel a bien été envoyé", sent.Body);
                string mail = received.ToString();
                Assert.Contains("MAIL FROM:<approval@example.test>", mail);
                Assert.Contains("RCPT TO:<boss@example.test>", mail);
                // The subject carries the requesting user's address after the typed subject.
                Assert.Contains("Subject: Invoice D1 (from jdoe@example.test)", mail);
                // The attachment is D1's file from Documents, in base64.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4 invoice one")), mail);

                var empty = site.Send("/file/sendmail?pcid=JDOE&docid=D1&folder=DEMO", Site.Form("mailTo", "boss@example.test", "mailSubject", "", "mailBody", "x"));
                // An empty subject gives 400 with this message, because all three fields are
                // required.
                Assert.Equal((HttpStatusCode.BadRequest, "Il est obligatoire de remplir les 3 champs"), empty);
            }
        }

        [Fact]
        public void AddApprobPutsTheUserOnTheDocument()
        {
            using (var site = Documents())
            {
                // "anna" is stored as ANNA at level 2, D2's current level, and D2 goes from V back
                // to P.
                var added = site.Send("/file/addapprob?docid=D2&folder=DEMO", Site.Form("userApprob", "anna"));
                Assert.Equal((HttpStatusCode.OK, "{\"success\":true,\"msg\":\"La validation s'est effectuée correctement\"}"), added);
                Assert.Equal(2L, Site.Sql(site.Folder, "SELECT APPLEVEL FROM DM_DOCAPPUSRSTATUS WHERE DOCID = 'D2' AND CREATEDBY = 'ANNA'"));
                Assert.Equal("P", Site.Sql(site.Folder, "SELECT STATUS FROM DM_DOC WHERE DOCID = 'D2'"));
                // An empty user name gives 400.
                Assert.Equal(HttpStatusCode.BadRequest, site.Send("/file/addapprob?docid=D2&folder=DEMO", Site.Form("userApprob", "")).Status);
            }
        }

        [Fact]
        public void ApproverAndCircuitLists()
        {
            using (var site = Documents())
            {
                Assert.Equal("{\"users\": [{name: \"ANNA\", value: \"ANNA\"}]}", site.Send("/file/getUsersApprob?docId=D2&folder=DEMO").Body);
                // D1 already has both JDOE and ANNA on it, and the list is empty.
                Assert.Equal("{\"users\": []}", site.Send("/file/getUsersApprob?docId=D1&folder=DEMO").Body);
                site.Send("/file/accept?docId=D1&pcid=JDOE&folder=DEMO&comment=ok&pressed=true");
                // Rows come ordered by user id, with the level as a string and the comment just
                // given.
                Assert.Equal("{\"users\": [{\"Pcid\":\"ANNA\",\"Status\":\"W\",\"Level\":\"2\",\"Comment\":\"\"},{\"Pcid\":\"JDOE\",\"Status\":\"V\",\"Level\":\"1\",\"Comment\":\"ok\"}]}",
                    site.Send("/file/getInfoUsersApprob?docId=D1&folder=DEMO").Body);
                // {ALL} comes first, followed by the circuits' labels from the first label column.
                Assert.Equal("{\"circuits\": [{\"Id\":\"{ALL}\",\"Value\":\"Tous\"},{\"Id\":\"FIN\",\"Value\":\"Finances\"},{\"Id\":\"ONE\",\"Value\":\"Un seul\"}]}",
                    site.Send("/file/getCircuit?folder=DEMO").Body);
                // The language switch outlasts this request: the next getCircuit call carries no
                // pcid, yet it shows the second label column.
                site.Send("/file/lang?pcid=JDOE");
                // ONE has an empty label in that column and shows ONE instead.
                Assert.Equal("{\"circuits\": [{\"Id\":\"{ALL}\",\"Value\":\"Alle\"},{\"Id\":\"FIN\",\"Value\":\"Financiën\"},{\"Id\":\"ONE\",\"Value\":\"ONE\"}]}",
                    site.Send("/file/getCircuit?folder=DEMO").Body);
            }
        }

        [Fact]
        public void AccountingInfoOfThePostedDocument()
        {
            using (var site = Documents())
            {
                JObject info = JObject.Parse(site.Send("/file/getAccountInfo?folder=DEMO&docId=D1").Body);
                // The stored amount is -121 and is answered as 121. AmountToPay is 121 less the
                // 1.5 seeded in the same AC_CHISTO row, which gives 119.5.
                Assert.Equal(("ACH", "2026", 12, "SUP1", "Supplier One", 121.0, 119.5), ((string)info["Dbk"], (string)info["FYear"], (int)info["DocNo"],
                    (string)info["CompanId"], (string)info["CompanName"], (double)info["Amount"], (double)info["AmountToPay"]));
                JToken vat = info["Lines"][1];
                Assert.Equal(("604000 (Purchases)", "21 (VAT 21%)", 21.0, 21.0), ((string)vat["Account"], (string)vat["VatNat"], (double)vat["VatRate"], (double)vat["Tax"]));
                // The ALTER TABLE in Documents adds cost_PROJ for the PROJ cost code. Its value P1
                // comes back with its AC_COSECT name.
                Assert.Equal("{\"Name\":\"cost_PROJ\",\"Value\":\"P1 (Project one)\"}", info["CostLines"][0]["Details"][0].ToString(Newtonsoft.Json.Formatting.None));

                Assert.Equal("{\"Available\":true,\"Dbk\":\"ACH\",\"FYear\":\"2026\",\"DocNo\":12}", site.Send("/file/getAccountInfoAvailable?folder=DEMO&docId=D1").Body);
                // D2 has no DM_INVDOC row, so it is not available.
                Assert.Contains("\"Available\":false", site.Send("/file/getAccountInfoAvailable?folder=DEMO&docId=D2").Body);
                Assert.Equal("{\"PrePostActive\":true,\"CostInfos\":[{\"Id\":\"PROJ\",\"Name\":\"Project\"}]}", site.Send("/file/getAccountInfoConfig?folder=DEMO").Body);
            }
        }

        [Fact]
        public void SetReadMarksTheUsersRow()
        {
            using (var site = Documents())
            {
                // The ids are sent in lower case and still match D1, DEMO and JDOE. The form goes
                // by PUT.
                Assert.Equal("OK", site.Send("/file/setRead", Site.Form("docId", "d1", "folder", "demo", "pcid", "jdoe"), "PUT").Body);
                Assert.NotNull(Site.Sql(site.Folder, "SELECT LASTREAD FROM DM_DOCAPPUSRSTATUS WHERE DOCID = 'D1' AND CREATEDBY = 'JDOE'"));
                // An unknown document gives 500 with the body "KO".
                Assert.Equal((HttpStatusCode.InternalServerError, "KO"), site.Send("/file/setRead", Site.Form("docId", "d9", "folder", "demo", "pcid", "jdoe"), "PUT"));
                // The sdata route on this site answers 200 with an empty body.
                Assert.Equal((HttpStatusCode.OK, ""), site.Send("/sdata/melvazo50/if/companies()"));
            }
        }

    }
}
