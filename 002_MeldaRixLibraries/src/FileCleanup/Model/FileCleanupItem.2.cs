/*
 * Holds one queued file cleanup entry with a queue id, a primary storage base path and a file
 * path, all settable after construction. Identity rests on the queue id alone. The == and !=
 * operators, both Equals overloads and GetHashCode use only FileCleanupQueueID, so entries with
 * the same id but different paths count as equal. Such entries collapse into one in hash sets and
 * dictionary keys.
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
                /// The reference check comes first, so two nulls are equal, and one null against a
                /// non-null is unequal without reading a member of null.
                /// </summary>
                public static bool operator ==(FileCleanupItem x, FileCleanupItem y)
                {
                        if (ReferenceEquals(x, y))
                        {
                                return true;
                        }

                        if ((x is null) || (y is null))
                        {
                                return false;
                        }

                        // This is an ordinal, case-sensitive string comparison, and two items
                        // whose ids are both null compare equal.
                        return x.FileCleanupQueueID == y.FileCleanupQueueID;
                }

                public static bool operator !=(FileCleanupItem x, FileCleanupItem y)
                {
                        return !(x == y);
                }

                public override bool Equals(object obj)
                {
                        if (obj is null)
                        {
                                return false;
                        }

                        if (!(obj is FileCleanupItem))
                        {
                                return false;
                        }

                        return this.FileCleanupQueueID == ((FileCleanupItem)obj).FileCleanupQueueID;
                }

                public bool Equals(FileCleanupItem fileObject)
                {
                        if (fileObject is null)
                        {
                                return false;
                        }

                        return this.FileCleanupQueueID == fileObject.FileCleanupQueueID;
                }

                public override int GetHashCode()
                {
                        // A null id hashes to 0, which keeps the hash consistent with equality
                        // because all null-id items are equal. Changing the id while the item is a
                        // hash key moves its hash.
                        return this.FileCleanupQueueID?.GetHashCode() ?? 0;
                }
        }
}
