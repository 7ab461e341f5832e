using System.ComponentModel.DataAnnotations;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Health check thresholds. The three Required strings may be empty but must not be null.
    /// </summary>
    public class HealthCheckConfiguration
    {
        [Required(AllowEmptyStrings = true)]
        public string UserDataPath { get; init; }

        [Required(AllowEmptyStrings = true)]
        public string HostName { get; init; }

        [Required(AllowEmptyStrings = true)]
        public string HeartbeatSpace { get; init; }

        /// <summary>
        /// Gets or sets Average time of call to other StorageCenter service for 3 calls
        /// </summary>
        public int LongPrepTaskWarning { get; init; }

        /// <summary>
        /// Gets or sets Average time of call to other StorageCenter service for 4 calls
        /// </summary>
        public int LongPrepTaskOffline { get; init; }

        /// <summary>
        /// Gets or sets minimum number of StorageCenter API calls before measuring health status
        /// </summary>
        public int LongPrepTaskCountDropout { get; init; }

        /// <summary>
        /// Gets or sets Warning API call count since last reset
        /// </summary>
        public int BusyPrepTaskCountWarning { get; init; }

        /// <summary>
        /// Gets or sets Offline API count since last reset
        /// </summary>
        public int BusyPrepTaskCountDropout { get; init; }

        /// <summary>
        /// Gets or sets Dorpout count of queued API callss waiting to be sert
        /// </summary>
        public int S3DeferredQueueOffline { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether to Disables SC going offline due to health criteria. Default is false.
        /// Care should be taken when changing this.
        /// </summary>
        public bool DisableAutoOffline { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether internal health check is done to test the 
        /// ability to write to the C drive, which is not used for production storage. It is recommended to
        /// leave this to the default value of false, as this check is NOT recommended for production systems.
        /// Default is false.
        /// </summary>
        public bool DisableHealthCheckOnHeartbeat { get; init; }
    }
}
