namespace MeldaRix.Libraries.Common.Models
{
    /// <summary>
    /// An item of a cloud-side queue (file deletions, archive): insert time and its data.
    /// </summary>
    public class MeldaRixApiV1QueueItem
    {
        public long InsertDate { get; set; }

        public MeldaRixApiV1QueueItemData Data { get; set; }
    }

    public class MeldaRixApiV1QueueItemData
    {
        public string PrimaryStorageBasePath { get; set; }

        public string FilePath { get; set; }

        public string Source { get; set; }
    }
}
