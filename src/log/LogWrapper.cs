/*
 * One shared NLog logger named TelemetryWrapper for the library's messages.
 */
using NLog;

namespace log
{
    public static class LogWrapper
    {
        public static Logger Logger = LogManager.GetLogger("TelemetryWrapper");
    }
}
