/*
 * Identifies one file to clean up by its queue ID and paths; equality and hashing look only at
 * FileCleanupQueueID, so two items with the same ID but different paths compare equal.
 */
namespace MeldaRix.Libraries.FileCleanup.Model
{
    public class FileCleanupItem
    {
        public string FileCleanupQueueID { get; set; }
        public string PrimaryStorageBasePath { get; set; }
        public string FilePath { get; set; }

        public FileCleanupItem(string fileCleanupQueueID, string primaryStorageBasePath, string filePath)
        {
            FileCleanupQueueID = fileCleanupQueueID;
            PrimaryStorageBasePath = primaryStorageBasePath;
            FilePath = filePath;
        }

        /// <summary>
        /// Identical references, including both null, are equal; one null side is unequal;
        /// otherwise only the queue IDs are compared, with ordinal string equality.
        /// </summary>
        public static bool operator ==(FileCleanupItem x, FileCleanupItem y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null || y is null)
            {
                return false;
            }

            return x.FileCleanupQueueID == y.FileCleanupQueueID;
        }

        public static bool operator !=(FileCleanupItem x, FileCleanupItem y)
        {
            return !(x == y);
        }

        /// <summary>
        /// Any non-FileCleanupItem object is unequal; this stays consistent with the == operator
        /// and with GetHashCode.
        /// </summary>
        public override bool Equals(System.Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is FileCleanupItem))
            {
                return false;
            }

            return FileCleanupQueueID == ((FileCleanupItem)obj).FileCleanupQueueID;
        }

        public bool Equals(FileCleanupItem fileObject)
        {
            if (fileObject is null)
            {
                return false;
            }

            return FileCleanupQueueID == fileObject.FileCleanupQueueID;
            
        }

        /// <summary>
        /// A null queue ID hashes to 0, which matches Equals treating two null IDs as equal.
        /// </summary>
        public override int GetHashCode()
        {
            return FileCleanupQueueID?.GetHashCode() ?? 0;
        }
    }
}
