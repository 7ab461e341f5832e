namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// Queues of the local queue service that the scan services read; the queue's operation is
    /// the lower-cased name.
    /// </summary>
    public enum QueueType
    {
        sfmeta,
        Data,
        AVPickup
    }
}
