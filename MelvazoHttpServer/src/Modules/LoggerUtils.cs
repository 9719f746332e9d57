/*
 * Exposes two named log4net loggers, a general one and a request one, fetched by name on each
 * property access.
 */
namespace Melvazo.HttpServer.Modules
{
    public static class LoggerUtils
    {
        public static log4net.ILog Instance
        {
            get { return log4net.LogManager.GetLogger("CoolUtilsLogger"); }
        }
        public static log4net.ILog Request
        {
            get { return log4net.LogManager.GetLogger("CoolUtilsRequestLogger"); }
        }
    }
}
