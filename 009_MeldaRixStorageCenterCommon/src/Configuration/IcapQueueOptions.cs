namespace MeldaRix.StorageCenter.Common.Configuration
{
    /// <summary>
    /// Limits for the ICAP scan queue; all values default to zero when not configured.
    /// </summary>
    public class IcapQueueOptions
    {
        public int MaxQueueItemsToProcess { get; init; }

        public int MaxQueueProcessingThreads { get; init; }

        public int MaxQueueItemRetries { get; init; }

        /// <summary>
        /// Gets or sets a value indicating whether the ICAP queue should lock specific items (chunks).
        /// </summary>
        public bool LockQueueItems { get; init; }
    }
}
