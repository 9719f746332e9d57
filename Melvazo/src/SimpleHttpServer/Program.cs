using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using HttpServer;
using log4net.Config;
using Melvazo.HttpServer.Modules;
using Newtonsoft.Json.Linq;

namespace SimpleHttpServer
{
    /// <summary>
    /// Serves MelvazoModule as the Windows service "Sage-approval" or, started from a terminal, in
    /// the foreground until stopped.
    /// </summary>
    public class Program : ServiceBase
    {
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public static string LOG;

        private static readonly string ProgramDirectory = new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName;

        private Server server;

        public Program()
        {
            ServiceName = "Sage-approval";
        }

        static void Main()
        {
            var service = new Program();
            ServiceBase.Run(service);
            // Run returns at once, without starting the service, when no service manager runs it.
            if (service.server == null)
            {
                Start(ProgramDirectory);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        protected override void OnStart(string[] args)
        {
            server = Start(ProgramDirectory);
        }

        protected override void OnStop()
        {
            server.Stop();
        }

        /// <summary>
        /// Reads config.ini ([PATHBOB] PATH, [OPTIONS] DEBUG), log4net.config and config.json in
        /// directory, and serves the module on the address and port that config.json gives.
        /// </summary>
        public static Server Start(string directory)
        {
            string configIni = Path.Combine(directory, "config.ini");
            StringBuilder path = new StringBuilder(1000);
            GetPrivateProfileString("PATHBOB", "PATH", "", path, path.Capacity, configIni);
            StringBuilder debug = new StringBuilder(10);
            GetPrivateProfileString("OPTIONS", "DEBUG", "", debug, debug.Capacity, configIni);
            LOG = debug.ToString();

            XmlConfigurator.Configure(new FileInfo(Path.Combine(directory, "log4net.config")));
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(directory, "config.json")));

            var server = new Server();
            server.Add(new MelvazoModule(config, LOG, Path.Combine(path.ToString(), "melvazo.ini"), path.ToString()));
            server.Start(IPAddress.Parse((string)config["address"]), (int)config["port"]);
            Logger.Instance.InfoFormat("Listening on {0}:{1}", config["address"], config["port"]);
            return server;
        }
    }
}
