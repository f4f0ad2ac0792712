using System;
using log4net;

namespace Liberty
{
    /// <summary>
    /// The application log: the log4net logger "Application" (configured by logger_config.xml).
    /// </summary>
    public static class ApplicationLogger
    {
        private static readonly ILog log = LogManager.GetLogger("Application");

        public static void Debug(string message)
        {
            log.Debug(message);
        }

        public static void Info(string message)
        {
            log.Info(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
        }

        public static void Error(string message, Exception ex)
        {
            log.Error(message, ex);
        }

        /// <summary>
        /// Flushes and closes the appenders of the log; called when Liberty ends.
        /// </summary>
        public static void Shutdown()
        {
            log.Logger.Repository.Shutdown();
        }
    }
}
