using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using StorageCenter.Libraries;

namespace FileCopyService
{
    public class FileSaver
    {
        public const int ERROR_GET_FILE_Q_ITEM_MISSING = 68; // This maps to E0F00884H - 3760264324 in Storage Center. This is a hardcoded error we check.

        /// <summary>
        /// Copies the whole input stream to disk, encrypting it unless encryption is disabled, then
        /// reports the byte count to the queue item. Returns an error code only when the queue item
        /// is gone; the output stream stays owned by the caller.
        /// </summary>
        public FileSaverResponse SaveToDisk(FileStream outputFileStream, Stream inputStream, byte[] encryptionKeyBytes, bool isEncryptionDisabled, SFQItem localDiskQueueItem, string fileId)
        {
            // Buffer size for the stream that is read in while going to disk.
            //  A buffer that is too large makes the reads faster than the writes to the queue, which can cause connection timeouts.
            int bufferSizeInMb = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DownloadBufferSizeInMb"]);
            // A missing or zero setting becomes 1 MB. A non-numeric value makes Convert.ToInt32
            // throw before any bytes are read.
            bufferSizeInMb = (bufferSizeInMb == 0 ? 1 : bufferSizeInMb);

            LogManager.WriteLog1(Trace.LogLevel.Debug, Trace.LogMessageType.Info, string.Format("CopyFile.SaveToDisk: Buffer size = {0}", bufferSizeInMb));
            const int bufferSizeTimes1Meg = 1024 * 1024;                         // 1024*1024 bytes = 1 MB

            // Example: a setting of 4 gives a buffer of 4 * 1048576 = 4194304 bytes.
            byte[] bufferArray = new byte[bufferSizeTimes1Meg * bufferSizeInMb];
            long totalBytesLength = 0;
            // Disposing the encryption stream flushes its final block into outputFileStream. The
            // write loop therefore has to stay inside this using block.
            using (Stream encryptedFileStream = isEncryptionDisabled ?
                null : StorageCenter.Libraries.Encryption.GetDefaultEncryptionStream(outputFileStream, encryptionKeyBytes, StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Write))
            {
                int bytesLength;
                var outputStream = encryptedFileStream ?? outputFileStream;

                string getResult;
                // The item is fetched before any data is written, so a job already cancelled is
                // stopped before the disk is touched.
                var updateQItem = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getQItem", CopyFileMain.AUTHID, localDiskQueueItem), "getQItem", null, out getResult) as SFQItem;

                // If the data addtion fails on the current queue item, it was deleted as the cancellation result
                string errorString = "Item " + localDiskQueueItem.QItemID + " not found";

                // This check works by matching text in the service reply, so the code depends on
                // that exact message wording.
                if (getResult.Contains(errorString))
                {
                    return new FileSaverResponse 
                    { 
                        ErrorCode = ERROR_GET_FILE_Q_ITEM_MISSING,
                        ErrorMessage = "CopyFile.SaveToDisk: Queue item not found. QItemID: " + localDiskQueueItem.QItemID + ", File ID: "  + fileId
                    };
                }

                System.Diagnostics.Stopwatch saveToDiskWatch = new System.Diagnostics.Stopwatch();
                saveToDiskWatch.Start();
                while ((bytesLength = inputStream.Read(bufferArray, 0, bufferArray.Length)) > 0)
                {
                    outputStream.Write(bufferArray, 0, bytesLength);
                    totalBytesLength += bytesLength;
                }
                saveToDiskWatch.Stop();
                // Progress is written once, after the whole stream has been copied. No progress is
                // reported while the copy runs.
                TryUpdateQueueData(updateQItem, totalBytesLength);
                LogManager.WriteLog1(Trace.LogLevel.Debug, Trace.LogMessageType.Info, string.Format("CopyFile.SaveToDisk: QItemID: {0}, File ID: {1},  File Size: {2}, write time = {3} ms", 
                    localDiskQueueItem.QItemID, fileId, totalBytesLength, saveToDiskWatch.ElapsedMilliseconds));
            }
            return new FileSaverResponse();
        }

        /// <summary>
        /// Writes the byte count into the item's "uploadedsize" blob and sends it back. A null item
        /// is skipped without any update.
        /// </summary>
        public void TryUpdateQueueData(SFQItem localDiskQitemRetrievedFromServer, long bytesUploaded)
        {
            // Why wrap this in a try/catch?
            //  It's to not blow up the process in case local disk file copy write queue item fails to update due to connection issues or timeouts. Its used for progress bar only.
            try
            {
                if (localDiskQitemRetrievedFromServer != null)
                {
                    localDiskQitemRetrievedFromServer.AddToItemBlob("uploadedsize", bytesUploaded.ToString());
                    QueueSvcHelpers.sendQSvcRequest("updateQItem", CopyFileMain.AUTHID, localDiskQitemRetrievedFromServer);
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog1(Trace.LogLevel.Debug, Trace.LogMessageType.Info, "CopyFile.SaveToDisk::Ignoring Exception since its only used for progress. Exception: \n" + ex.Message + " \n" + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// ErrorCode 0 with no message means success.
    /// </summary>
    public class FileSaverResponse
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
