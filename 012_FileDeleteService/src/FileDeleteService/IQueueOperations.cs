namespace FileDeleteService
{
    /// <summary>
    /// Adds items to the local delete queues.
    /// </summary>
    public interface IQueueOperations
    {
        /// <summary>
        /// insertDate is a long, not a DateTime.
        /// </summary>
        bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath);
    }
}
