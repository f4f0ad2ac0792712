using log4net;

namespace Liberty
{
    /// <summary>
    /// The engine communication log: the log4net logger "PrintEngine". An instance is handed to the
    /// communication classes, which log through the same logger.
    /// </summary>
    public class EngineLogger
    {
        private static readonly ILog log = LogManager.GetLogger("PrintEngine");

        public static void Info(string message)
        {
            log.Info(message);
        }

        public static void Error(string message)
        {
            log.Error(message);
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
