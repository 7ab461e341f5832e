/*
 * Repeats, without inheriting them, the signatures of the download, upload-queue and delete cloud
 * interfaces in one contract.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    public interface ICloudStorageOpService
    {
        string GetFileFromCloud(string basePath, string filePath, string bucket);

        void AddToUploadQueue(string filePath, string bucket);

        void DeleteCloudFile(string filePath);
    }
}
