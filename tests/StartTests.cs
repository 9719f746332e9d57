/*
 * Tests the /file/ endpoints end to end, each test on a fresh Site: login, checking the code it
 * gives, user and default languages, version, restart, and lists of folders, users and backups.
 * Md5 gives uppercase hex of ASCII text, used to build codes the server should accept or refuse.
 * Login builds the form with folder DEMO and document D1, filling the backup fields only when a
 * user to stand in for is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        private static string Md5(string text)
        {
            return string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        private static string Login(string user, string password, string backupFor = null)
        {
            // chkBackup is "on" only with a user to stand in for, whose name goes in
            // listUserBackup.
            return Site.Form("username", user, "pass64", Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), "folder", "DEMO", "docid", "D1",
                "chkBackup", backupFor == null ? "" : "on", "listUserBackup", backupFor ?? "");
        }

        [Fact]
        public void LoginAnswersByPasswordAndApproval()
        {
            using (var site = new Site())
            {
                var good = site.Send("/file/login", Login("jdoe", "secret"));
                Assert.Equal(HttpStatusCode.OK, good.Status);
                // The user is sent in lowercase but comes back upper-cased as pcid, and cd is 32
                // uppercase hex digits.
                Assert.Matches("docid: \"D1\", pcid: \"JDOE\", folder: \"DEMO\", cd: \"[0-9A-F]{32}\"", good.Body);

                // ANNA logging in as backup gets the answer of the user she stands in for, with
                // herself named as backup.
                var backup = site.Send("/file/login", Login("anna", "pw", "jdoe"));
                Assert.Contains("pcid: \"JDOE\"", backup.Body);
                Assert.Contains("backup: \"ANNA\"", backup.Body);

                Assert.Equal((HttpStatusCode.Forbidden, "{success: false, msg: \"NO ACCESS\"}"), site.Send("/file/login", Login("jdoe", "wrong")));
                // BOB's password is right but his approval flag is N.
                Assert.Equal((HttpStatusCode.Forbidden, "{success: false, msg: \"NO APPROVAL\"}"), site.Send("/file/login", Login("bob", "pw")));

                // The ini path is read while handling the request, so changing the variable after
                // start changes the answer, whose body names the file.
                Environment.SetEnvironmentVariable("APPROVALUSERS_INI", Path.Combine(site.Dir, "missing.ini"));
                var unreadable = site.Send("/file/login", Login("jdoe", "secret"));
                Assert.Equal(HttpStatusCode.Forbidden, unreadable.Status);
                Assert.Contains("missing.ini", unreadable.Body);
            }
        }


        [Fact]
        public void CheckLoginComparesTheCodeThatLoginGave()
        {
            using (var site = new Site())
            {
                string cd = site.AccessCode("jdoe", "secret", "D1");
                Assert.Equal("Access", site.Send("/file/checkLogin?docId=D1&pcid=JDOE&folder=DEMO&cd=" + cd).Body);
                // The code is tied to the document, so the same code fails for D2.
                Assert.Equal("No Access", site.Send("/file/checkLogin?docId=D2&pcid=JDOE&folder=DEMO&cd=" + cd).Body);
                // The document and the user alone don't make the code.
                Assert.Equal("No Access", site.Send("/file/checkLogin?docId=D1&pcid=JDOE&folder=DEMO&cd=" + Md5("D1melvazoJDOE")).Body);
                // An empty cd counts as a missing parameter, not a wrong code.
                Assert.Equal("Url Parameters Missed", site.Send("/file/checkLogin?docId=D1&pcid=JDOE&folder=DEMO&cd=").Body);

                // ANNA is JDOE's backup; a backup who is no user, or a user with no backup, is refused.
                Site.Sql(site.Common, "INSERT INTO USERS (PCID, ISAPPROVAL) VALUES ('U1', 'Y')");
                // The code JDOE got from login still works with bckUser ANNA, since ANNA is JDOE's
                // backup.
                Assert.Equal("Access", site.Send("/file/checkLogin?docId=D1&pcid=JDOE&folder=DEMO&bckUser=ANNA&cd=" + cd).Body);
                Assert.Equal("Url Parameters Missed", site.Send("/file/checkLogin?docId=D1&pcid=JDOE&folder=DEMO&bckUser=NOBODY&cd=" + cd).Body);
                // U1 is an approval user but has no backup set, so the same request is refused.
                Assert.Equal("Url Parameters Missed", site.Send("/file/checkLogin?docId=D1&pcid=U1&folder=DEMO&bckUser=ANNA&cd=" + cd).Body);
            }
        }

        [Fact]
        public void LangGivesTheUsersCulture()
        {
            using (var site = new Site())
            {
                Site.Sql(site.Common, "INSERT INTO USERS (PCID, PSCRLANG) VALUES ('U1', 'ENB'), ('U2', 'FRB')");
                Assert.Equal("nl-BE", site.Send("/file/lang?pcid=JDOE").Body);
                Assert.Equal("de-DE", site.Send("/file/lang?pcid=ANNA").Body);
                // ENB gives en-US rather than an English-Belgian culture, so the mapping is per
                // code, not letter by letter.
                Assert.Equal("en-US", site.Send("/file/lang?pcid=U1").Body);
                Assert.Equal("fr-BE", site.Send("/file/lang?pcid=U2").Body);
                // Without pcid the answer is "Bad language format".
                Assert.Equal("Bad language format", site.Send("/file/lang").Body);
            }
        }

        [Fact]
        public void DefaultLangComesFromMelvazoIni()
        {
            using (var site = new Site())
            {
                // Without an ini in the folder the default is fr-be; unlike /file/lang, this
                // answer is all lowercase.
                Assert.Equal("fr-be", site.Send("/file/GetDefaultLang").Body);
                File.WriteAllText(Path.Combine(site.Dir, "melvazo.ini"), "[VERSION]\nDefaultLang=NLB\n");
                // The ini is read per request, so writing it while the server runs changes the
                // next answer.
                Assert.Equal("nl-be", site.Send("/file/GetDefaultLang").Body);
            }
        }

        [Fact]
        public void VersionIsTheModulesFileVersion()
        {
            using (var site = new Site())
            {
                string module = typeof(Melvazo.HttpServer.Modules.MelvazoModule).Assembly.Location;
                Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(module).FileVersion, site.Send("/file/version").Body);
            }
        }

        [Fact]
        public void RestartRunsTheServiceCommandForTheRightPass()
        {
            using (var site = new Site())
            {
                string log = Path.Combine(site.Dir, "cmd.log");
                Environment.SetEnvironmentVariable("CMD_EXE_LOG", log);
                // The stubs folder goes first in PATH, with a ':' separator, so its stub is run
                // instead of any real command and writes its arguments to the log.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));

                // A pass built from another date than the date parameter is refused, and no
                // command runs.
                Assert.Equal((HttpStatusCode.Forbidden, "No Access"), site.Send("/file/restart?pcid=JDOE&date=20261214&pass=" + Md5("JDOEmelvazo20261213")));
                Assert.False(File.Exists(log));
                // The lowercase pass is accepted, so the hex comparison ignores case.
                Assert.Equal((HttpStatusCode.OK, "Success"), site.Send("/file/restart?pcid=JDOE&date=20261214&pass=" + Md5("JDOEmelvazo20261214").ToLower()));
                // The command runs after the answer is sent, so the test waits up to 50 × 100 ms =
                // 5 s for the log.
                for (int i = 0; i < 50 && !File.Exists(log); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // The restart stops and then starts the service with net, in one command line.
                Assert.Equal("/c net stop Sage-approval && net start Sage-approval", File.ReadAllText(log).Trim());
            }
        }

        [Fact]
        public void ListsOfFoldersUsersAndBackups()
        {
            using (var site = new Site())
            {
                Assert.Equal("{\"folders\": [{name: \"DEMO\", value: \"DEMO\"}]}", site.Send("/file/getFolders").Body);
                // Only approval users are listed: BOB is left out, and ANNA comes before JDOE
                // though inserted after.
                Assert.Equal("{\"users\": [{name: \"ANNA\", value: \"ANNA\"},{name: \"JDOE\", value: \"JDOE\"}]}", site.Send("/file/getUsers").Body);
                // Backups lists the users that pcid stands in for: ANNA backs up JDOE, and JDOE
                // backs up no one.
                Assert.Equal("{\"backups\": [{name: \"JDOE\", value: \"JDOE\"}]}", site.Send("/file/getBackups?pcid=ANNA").Body);
                Assert.Equal("{\"backups\": []}", site.Send("/file/getBackups?pcid=JDOE").Body);
            }
        }
    }
}
