/*
 * Runs the server in-process for tests: it builds a temporary folder with two SQLite databases
 * made from the schema scripts, seeds company, user and folder rows, writes an approval-users ini
 * whose path goes into an environment variable, picks a free port, writes the config files and
 * starts. Send, AccessCode and Form drive HTTP requests against it, and Sql lets tests add rows
 * directly. Dispose stops the server before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using HttpServer;
using Mono.Data.Sqlite;

namespace Tests
{
    /// <summary>
    /// The program started by its own start code on 127.0.0.1 and a free port, over a common and a
    /// folder database written from the schema files into a temporary folder.
    /// </summary>
    public sealed class Site : IDisposable
    {
        /// <summary>
        /// Dms is the "dms" folder itself, the parent of the "docs" folder created inside it.
        /// </summary>
        public readonly string Dir, Common, Folder, Dms;
        private readonly string root;
        private readonly Server server;
        /// <summary>
        /// A single client serves every request of this site and is disposed with it.
        /// </summary>
        private readonly HttpClient http = new HttpClient();

        /// <param name="configIni">config.ini's text; by default PATH is the temporary folder.</param>
        public Site(string configIni = null)
        {
            // Schema scripts and log4net.config are read from the test binaries' folder.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melvazo-" + Guid.NewGuid())).FullName;
            Dms = Directory.CreateDirectory(Path.Combine(Dir, "dms", "docs")).Parent.FullName;
            Common = Path.Combine(Dir, "common.db");
            Folder = Path.Combine(Dir, "folder.db");
            Sql(Common, File.ReadAllText(Path.Combine(bin, "schema", "common.sql")));
            Sql(Folder, File.ReadAllText(Path.Combine(bin, "schema", "folder.sql")));
            // The company DEMO points at the folder database and the dms folder, bound as :p0 and
            // :p1.
            Sql(Common, "INSERT INTO COMPANY VALUES ('DEMO', :p0, :p1)", Folder, Dms);
            // The Y/N column is the approval flag (BOB's N gets NO APPROVAL), JDOE's seventh
            // column names ANNA as backup, and the last column is the language code /file/lang
            // turns into a culture.
            Sql(Common, "INSERT INTO USERS VALUES ('JDOE', 'John', 'Doe', 'jdoe@example.test', 'Y', 0, 'ANNA', 'NLB'),"
                + " ('ANNA', 'Anna', 'Smith', 'anna@example.test', 'Y', 0, '', 'DEB'), ('BOB', 'Bob', 'Jones', 'bob@example.test', 'N', 0, '', 'FRB')");
            Sql(Folder, "INSERT INTO AC_CONFIG VALUES ('DEMO', 0, 'FRB')");
            string users = Path.Combine(Dir, "approvalusers.ini");
            File.WriteAllText(users, "[USERS]\nJDOE=secret\nANNA=pw\nBOB=pw\n[DSM]\nINFO=zipkey\n");
            // The variable is process-wide, so a test that changes it affects only later requests
            // until the next Site sets it again.
            Environment.SetEnvironmentVariable("APPROVALUSERS_INI", users);

            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The default config points PATH at this site's folder.
            File.WriteAllText(Path.Combine(Dir, "config.ini"), configIni ?? "[PATHBOB]\nPATH=" + Dir + "\n[OPTIONS]\nDEBUG=0\n");
            File.WriteAllText(Path.Combine(Dir, "config.json"), "{\"melvazo\":{\"melvazoCommonData\":\"Data Source=" + Common + "\"},\"www\":\"www\",\"address\":\"127.0.0.1\",\"port\":" + port + "}");
            File.Copy(Path.Combine(bin, "log4net.config"), Path.Combine(Dir, "log4net.config"));
            // Start reads the config files from Dir and returns the server that Dispose stops.
            server = SimpleHttpServer.Program.Start(Dir);
            root = "http://127.0.0.1:" + port;
        }

        /// <summary>Sends a request; a form makes it a POST unless a method is given.</summary>
        public (HttpStatusCode Status, string Body) Send(string path, string form = null, string method = null)
        {
            // An explicit method wins; otherwise a form makes a POST and no form a GET.
            var request = new HttpRequestMessage(new HttpMethod(method ?? (form == null ? "GET" : "POST")), root + path);
            if (form != null)
            {
                request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            HttpResponseMessage response = http.SendAsync(request).Result;
            // Status and body are returned even for error codes, since SendAsync does not throw on
            // them, which lets tests check 403 answers.
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The access code that /file/login gives the user for a document of folder DEMO.</summary>
        public string AccessCode(string user, string password, string docId)
        {
            // The password goes as base64 of its UTF-8 bytes in pass64, with the folder fixed to
            // DEMO.
            string form = Form("username", user, "pass64", Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), "folder", "DEMO", "docid", docId);
            // Json.NET accepts the unquoted keys of the login answer, so "cd" can be read from it.
            return (string)Newtonsoft.Json.Linq.JObject.Parse(Send("/file/login", form).Body)["cd"];
        }

        public static string Form(params string[] namesAndValues)
        {
            // Values are escaped but names are not; for example Form("a", "x y") gives "a=x%20y",
            // and an unpaired trailing name is dropped.
            return string.Join("&", Enumerable.Range(0, namesAndValues.Length / 2)
                .Select(i => namesAndValues[2 * i] + "=" + Uri.EscapeDataString(namesAndValues[2 * i + 1])));
        }

        /// <summary>Runs SQL on a database file, with the values bound to :p0, :p1, …</summary>
        public static object Sql(string database, string sql, params object[] values)
        {
            // Each call opens its own connection, and SQLite creates the database file if it does
            // not exist yet.
            using (var connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                var command = new SqliteCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    // The i-th value is bound under "p" + i, matching :p0, :p1 in the SQL.
                    command.Parameters.Add(new SqliteParameter("p" + i, values[i]));
                }
                // ExecuteScalar gives the first column of the first row, or null when nothing is
                // returned.
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // The server is stopped before the folder is deleted, as it uses the files in it.
            server.Stop();
            http.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
