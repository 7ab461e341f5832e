/*
 * Declares a single DeleteCloudFile operation that takes only a file path and no bucket.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    public interface ICleanupUnencryptedCloudFile
    {
        void DeleteCloudFile(string filePath);
    }
}
