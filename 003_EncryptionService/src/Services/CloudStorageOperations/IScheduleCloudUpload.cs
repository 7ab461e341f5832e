/*
 * Declares queueing a file path for upload to a named bucket, with no return value.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    public interface IScheduleCloudUpload
    {
        void AddToUploadQueue(string filePath, string bucket);
    }
}
