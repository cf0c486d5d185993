/*
 * Shared constants: a date-time format string and the keys of the configuration dictionary passed
 * to TelemetryService.Init. The two max-count key names are paired with the integer values 5000
 * and 50.
 */
namespace TelemetryWrapper
{
    public class TelemetryConstants
    {
        /// <summary>
        /// DateTime format string that uses a 24-hour clock and three-digit milliseconds.
        /// </summary>
        public const string DATA_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        // Platinum Support
        public const string CONFIG_API_KEY_NAME = "apikey";

        public const string CONFIG_SECRET_KEY_NAME = "secretKey";
        public const string CONFIG_WEB_SVC_END_POINT = "webSvcEndPoint";
        public const string CONFIG_OUT_FOLDER_PATH = "outFolderPath";
        public const string CONFIG_LAST_POSTED_FILE_NAME = "lastPostedFileName";
        public const string CONFIG_PROXY = "proxy";
        public const string CONFIG_TIME_OUT_INTERVAL = "timeOutInterval";
        public const string APP_ENUM_NAME = "APP_ENUM_NAME";
        public const string CONFIG_MAX_EVENT_COUNT_NAME = "maxEventCount";
        public const int CONFIG_MAX_EVENT_COUNT_VALUE = 5000;
        public const string CONFIG_MAX_POST_EVENT_COUNT_NAME = "maxPostEventCount";
        public const int CONFIG_MAX_POST_EVENT_COUNT_VALUE = 50;
    }
}
