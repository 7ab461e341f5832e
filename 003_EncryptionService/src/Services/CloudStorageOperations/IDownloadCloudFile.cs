/*
 * Declares a download that takes a bucket, a base path and a file path, and returns a string.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    public interface IDownloadCloudFile
    {
        string GetFileFromCloud(string basePath, string filePath, string bucket);
    }
}
