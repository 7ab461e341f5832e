/*
 * Declares getting raw key bytes from a passphrase and optional vector, and copying a file into
 * the local cache.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    public interface ICloudStorage
    {
        byte[] GetRawKeyBytes(string randomizedPassphrase, string initializationVector = null);
        void CopyFileToLocalCache(string basePath, string filePath);
    }
}
