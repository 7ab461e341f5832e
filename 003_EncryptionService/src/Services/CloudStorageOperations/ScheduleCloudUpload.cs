/*
 * Builds an upload item for a local file, sends it to one fixed queue through the queue service
 * and logs the response. The item's blob carries the file name (also used as the file id), the
 * path and the bucket.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    using System;
    using MeldaRix.Libraries.StorageCenter;
    using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

    /// <summary>
    /// Puts a re-encrypted file on the cloud upload queue, in the form the cloud uploader reads.
    /// </summary>
    public class ScheduleCloudUpload : IScheduleCloudUpload
    {
        private const string UploadQueueId = "8118EBBD-89F7-4B76-8DDA-9181AE9067F1";

        private readonly QueueSvcHelpers _queueSvcHelpers;

        public ScheduleCloudUpload(QueueSvcHelpers queueSvcHelpers)
        {
            _queueSvcHelpers = queueSvcHelpers;
        }

        public void AddToUploadQueue(string filePath, string bucket)
        {
            // The stamp is the tick count (100-nanosecond units) of the current UTC time, stored
            // as text.
            var timeStamp = DateTime.Now.ToUniversalTime().Ticks.ToString();
            var item = new SFQItem(Guid.NewGuid().ToString(), "upload", timeStamp, "None", "None", string.Empty,
                string.Empty, "0", string.Empty, "None", "1");
            // The name is the text after the last '\' or '/'. For example, \data\a\f.bin gives
            // f.bin; a path with no separator is used whole, because LastIndexOfAny returns -1.
            var fileName = filePath.Substring(filePath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            item.AddToItemBlob("filename", fileName);
            item.AddToItemBlob("fileid", fileName);
            // Only leading backslashes are removed, so \data\f.bin is stored as data\f.bin.
            item.AddToItemBlob("filepath", filePath.TrimStart('\\'));
            item.AddToItemBlob("bucket", bucket);
            // The result is written to the log and not checked further.
            var response = QueueSvcHelpers.sendQSvcRequest("createQItem", UploadQueueId, item);
            LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, $"{nameof(AddToUploadQueue)}: {filePath} queued for upload: {response}");
        }
    }
}
