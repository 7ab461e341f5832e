/*
 * Settable data holder for one queued file entry with no logic or validation of its own; its
 * insert time is kept as a raw tick count rather than a DateTime.
 */
namespace MeldaRix.Libraries.FileCleanup.Model
{
    public class FileCleanUpQueueItem
    {
        public string ItemId { get; set; }
        public long InsertDateInTicks { get; set; }
        public string PrimaryStorageBasePath { get; set; }
        public string FilePath { get; set; }
        public string BaseUri { get; set; }
        public bool IsProcessed { get; set; }
    }
}
