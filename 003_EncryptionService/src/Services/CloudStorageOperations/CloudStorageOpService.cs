/*
 * Gives the encryption service one entry point for a file's cloud steps: download, upload
 * scheduling and removal of the unencrypted copy. Each call is passed unchanged to its own
 * injected worker. The class holds only those three references, so the caller decides the order of
 * the steps.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    /// <summary>
    /// The cloud copy operations of one file: fetch it, schedule its upload, delete its unencrypted copy.
    /// </summary>
    public class CloudStorageOpService : ICloudStorageOpService
    {
        private readonly IDownloadCloudFile _downloadCloudFile;
        private readonly IScheduleCloudUpload _scheduleCloudUpload;
        private readonly ICleanupUnencryptedCloudFile _cleanupUnencryptedCloudFile;

        public CloudStorageOpService(IDownloadCloudFile downloadCloudFile, IScheduleCloudUpload scheduleCloudUpload,
            ICleanupUnencryptedCloudFile cleanupUnencryptedCloudFile)
        {
            _downloadCloudFile = downloadCloudFile;
            _scheduleCloudUpload = scheduleCloudUpload;
            _cleanupUnencryptedCloudFile = cleanupUnencryptedCloudFile;
        }

        public string GetFileFromCloud(string basePath, string filePath, string bucket)
        {
            // Returns whatever the download worker returns; no path checks are done here.
            return _downloadCloudFile.GetFileFromCloud(basePath, filePath, bucket);
        }

        public void AddToUploadQueue(string filePath, string bucket)
        {
            _scheduleCloudUpload.AddToUploadQueue(filePath, bucket);
        }

        public void DeleteCloudFile(string filePath)
        {
            _cleanupUnencryptedCloudFile.DeleteCloudFile(filePath);
        }
    }
}
