/*
 * A queued folder path with a flag that starts false until it is processed.
 */
namespace CICOHostLibrary.Model
{
    public class QueueItem
    {
        public readonly string FolderPath;
        public bool Processed { get; set; }

        public QueueItem(string fPath)
        {
            FolderPath = fPath;
            Processed = false;
        }
    }
}
