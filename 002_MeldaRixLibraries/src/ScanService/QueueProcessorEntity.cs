using MeldaRix.Libraries.ScanService.Models;

namespace MeldaRix.Libraries.ScanService
{
    /// <summary>
    /// Settings handed to QueueProcessor when it is built; none of them are checked there.
    /// </summary>
    public class QueueProcessorEntity
    {
        /// <summary>
        /// Maximum number of parallel processed queue items
        /// </summary>
        public int MaxQueueProcessingThreads { get; set; }

        /// <summary>
        /// Defines what service is to be used for sending a document to be classified
        /// External service, for example CipherCloud or Microsoft Information Protection (MIP)
        /// Could also be internal within same process
        /// </summary>
        public IFileClassificationProvider FileClassificationProviderBase { get; set; }

        /// <summary>
        /// Maximum number of time a queue item is retried if failed.
        /// </summary>
        public int MaxQueueItemRetries { get; set; }

        /// <summary>
        /// The largest file the classification provider scans, in bytes (0: no limit); the provider applies it.
        /// </summary>
        public long MaxFileSizeBytes { get; set; }
    }

    public class FileData
    {
        public string fileid { get; set; }
        public string filename { get; set; }
        public string filepath { get; set; }
        public string bucket { get; set; }
        public string userid { get; set; }
        public string clientip { get; set; }
        public string basepath { get; set; }
        public string meldarixhost { get; set; }
    }
}
