/*
 * Shared names and sizes: queue cache keys and operation names, queue and thumbnail directory and
 * file names, a logs path, and chunk size limits in bytes.
 */
namespace MeldaRix.StorageCenter.BusinessLogic
{
    public static class StorageCenterConstants
    {
        public const string CacheKeyRestQueueExistingQueueList = "rest_queue_ExistingQueueList";
        public const string CacheKeyRestQueueQueueList = "rest_queue_QueueList";
        public const string CacheKeyRestQueueGetQueueById = "rest_queue_GetQueueById_";
        public const int DefaultQueueCacheTTLInMinutes = 5;
        public const string QueueDirName = "Queue";
        public const string QueuesFileName = "listOfQueues";
        public const string QueueOperationGetQItems = "getQItems";
        public const string QueueOperationGetQueue = "getqueue";
        public const string QueueOperationGetQueues = "getqueues";

        public const string ThumbLocalCacheDirName = "thumb-localcachedir";
        public const string ThumbTempDirName = "thumb-tempdir";
        public const int CurrentCompoundThumbnailVersion = 1;
        public const string ThumbnailUnknownMIMEType = "application/octet-stream";

        /// <summary>
        /// 512 * 1024 * 1024 = 536,870,912 bytes, which still fits in an int.
        /// </summary>
        public const int MaxChunkSizeBytes = 512 * 1024 * 1024; // Chunk size limit in StorageCenter is 512MiB.
        /// <summary>
        /// Relative path with backslash separators, written as a verbatim string.
        /// </summary>
        public const string LogsDir = @"SC\logs\";
        /// <summary>
        /// 256 * 1024 = 262,144 bytes; 2048 of these make one MaxChunkSizeBytes.
        /// </summary>
        public const int CHUNK_SIZE = 256 * 1024;
    }
}
