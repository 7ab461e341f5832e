/*
 * Turns appSettings entries into typed static properties, read from ConfigurationManager on each
 * access. Numbers and flags go through TryParse, so a missing or unparsable entry yields the
 * default, e.g. a PollingIntervalInMS of "abc" gives 30000.
 */
using System.Configuration;

namespace CloudStorageUploaderService.Libraries
{
    /// <summary>
    /// The uploader's settings, read from the service's app.config appSettings.
    /// </summary>
    public static class Configuration
    {
        public static bool AttachDebugger => GetBool("AttachDebugger", false);

        /// <summary>
        /// Has no default: it is null when the key is absent.
        /// </summary>
        public static string UploadQueueID => ConfigurationManager.AppSettings["UploadQueueID"];

        public static int PollingIntervalInMS => GetInt("PollingIntervalInMS", 30000);

        public static int BatchSize => GetInt("BatchSize", 10);

        public static int MaxNumberOfThreads => GetInt("MaxNumberOfThreads", 4);

        public static bool LogEmptyQueueStatus => GetBool("LogEmptyQueueStatus", false);

        public static bool DeleteAfterUpload => GetBool("DeleteAfterUpload", true);

        public static int MonitoringIntervalInMS => GetInt("MonitoringItervalInMS", 60000);

        private static int GetInt(string key, int defaultValue)
        {
            return int.TryParse(ConfigurationManager.AppSettings[key], out var value) ? value : defaultValue;
        }

        private static bool GetBool(string key, bool defaultValue)
        {
            // bool.TryParse accepts true or false in any letter case, but not 1 or 0.
            return bool.TryParse(ConfigurationManager.AppSettings[key], out var value) ? value : defaultValue;
        }
    }
}
