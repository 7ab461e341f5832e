using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.Configuration;

namespace AVScanService
{
    /// <summary>
    /// The scan service's settings, read from the appSettings of its app.config on every access, so
    /// a Refresh makes an edited file count from the next scan.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// The local queue service (rest/queue.aspx); the storage center's QueueServiceUrl when unset.
        /// </summary>
        public static string QueueApiUri
        {
            get
            {
                var value = ConfigurationManager.AppSettings["QueueApiUri"];
                return string.IsNullOrEmpty(value) ? V6Config.Get<StorageCenterOptions>().QueueServiceUrl.ToString() : value;
            }
        }

        /// <summary>
        /// Re-reads the appSettings section from the file.
        /// </summary>
        public static void Refresh()
        {
            ConfigurationManager.RefreshSection("appSettings");
        }

        public int MaxQueueItemsToProcess => Get("MaxQueueItemsToProcess", 10);

        public bool LockQueueItems => Get("LockQueueItems", true);

        public int MaxQueueProcessingThreads => Get("MaxQueueProcessingThreads", 4);

        /// <summary>
        /// Files larger than this are passed as clean without scanning; 0 means no limit.
        /// </summary>
        public long MaxFileSizeBytes => Get("MaxFileSizeBytes", 0L);

        public int MaxQueueItemRetries => Get("MaxQueueItemRetries", 3);

        public bool UseCommandLineAv => Get("UseCommandLineAv", false);

        public bool UseMockIcapAv => Get("UseMockIcapAv", false);

        /// <summary>
        /// The command-line scanner and its arguments (the file path is appended last). Exit code 0
        /// means clean, 1 infected.
        /// </summary>
        public string CommandLineAvPath => Get("CommandLineAvPath", "clamscan");

        public string CommandLineAvArguments => Get("CommandLineAvArguments", "--no-summary");

        public TimeSpan IcapResponseTimeout => TimeSpan.FromSeconds(Get("IcapResponseTimeoutSeconds", 60));

        internal string Get(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        internal int Get(string key, int defaultValue) => int.TryParse(Get(key, null), out var value) ? value : defaultValue;

        internal long Get(string key, long defaultValue) => long.TryParse(Get(key, null), out var value) ? value : defaultValue;

        internal bool Get(string key, bool defaultValue) => bool.TryParse(Get(key, null), out var value) ? value : defaultValue;
    }
}
