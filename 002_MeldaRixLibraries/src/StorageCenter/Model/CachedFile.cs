/*
 * Describes one locally cached object: its bucket, key, local file path, encryption flag and size.
 */
namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class CachedFile
    {
        public string Bucket { get; set; }
        public string Key { get; set; }
        public string FilePath { get; set; }
        public bool IsEncrypted { get; set; }
        public long FileSize { get; set; }
    }
}
