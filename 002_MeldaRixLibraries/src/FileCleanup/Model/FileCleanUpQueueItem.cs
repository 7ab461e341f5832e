/*
 * Plain data record for one file-cleanup queue entry: its ID, insert time in ticks, storage base
 * path, file path, base URI and a processed flag.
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
