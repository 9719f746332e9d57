/*
 * Hands out log4net loggers by fixed name through static properties, asking LogManager on each
 * access, and picks the error logger by the Program.LOG setting.
 */
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Utilities.Collections;
using Melvazo.HttpServer;
using System.Security;

namespace SimpleHttpServer
{
    public static class Logger
    {
        public static ILog Instance
        {
            get { return LogManager.GetLogger("ServerLogger"); }
        }

        public static ILog Mail
        {
            get { return LogManager.GetLogger("MelvazoAutoMailInfo"); }
        }

        public static ILog Error
        {
            get
            {
                // Only the exact string "1" selects the error logger; any other value, null
                // included, requests a different logger name.
                if (Program.LOG == "1")
                    return LogManager.GetLogger("ServerErrorLogger");
                return LogManager.GetLogger("");
            }
        }
    }

}
