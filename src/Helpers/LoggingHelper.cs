using NLog;

namespace TALRETRA.LDAPSync.Helpers
{
    /// <summary>
    /// The one NLog logger of the program; NLog.config beside the exe sets its targets.
    /// </summary>
    public static class LoggingHelper
    {
        public static Logger logger = LogManager.GetLogger("TALRETRA.LDAPSync");
    }
}
