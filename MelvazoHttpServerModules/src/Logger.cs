namespace Melvazo.HttpServer.Modules
{
    public static class Logger
    {
        /// <summary>
        /// Each accessor fetches the logger on every call; when MelvazoModule.LOG is anything but "1",
        /// the logger with an empty name is returned instead.
        /// </summary>
        public static log4net.ILog Instance
        {
            get
            {
                if (MelvazoModule.LOG == "1")
                {
                    return log4net.LogManager.GetLogger("MelvazoModuleLogger");
                }
                else
                {
                    // Falls back to the logger with an empty name, so output then follows that
                    // logger's configuration rather than the named one.
                    return log4net.LogManager.GetLogger("");
                }
            }
        }

        public static log4net.ILog Request
        {
            get
            {
                if (MelvazoModule.LOG == "1")
                {
                    return log4net.LogManager.GetLogger("MelvazoRequestLogger");
                }
                else
                {
                    return log4net.LogManager.GetLogger("");
                }
            }
        }

        public static log4net.ILog Error
        {
            get
            {
                if (MelvazoModule.LOG == "1")
                {
                    return log4net.LogManager.GetLogger("MelvazoModuleError");
                }
                else
                {
                    return log4net.LogManager.GetLogger("");
                }
            }
        }

        public static log4net.ILog Info
        {
            get
            {
                if (MelvazoModule.LOG == "1")
                {
                    return log4net.LogManager.GetLogger("MelvazoModuleInfo");
                }
                else
                {
                    return log4net.LogManager.GetLogger("");
                }
            }
        }

        /// <summary>
        /// Unlike the other accessors, this one ignores MelvazoModule.LOG and always returns the named
        /// mail logger.
        /// </summary>
        public static log4net.ILog Mail
        {
            get
            {
                return log4net.LogManager.GetLogger("MelvazoAutoMailInfo");

            }
        }
    }
}
