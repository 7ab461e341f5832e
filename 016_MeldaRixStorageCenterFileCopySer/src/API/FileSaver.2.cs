/*
 * Copies an input stream into a local file, writing through an encryption stream wrapped around
 * the file unless encryption is disabled. Before any bytes are copied, it fetches the queue item
 * from the queue service. If the service reports that item as not found, it returns error code 68
 * and copies nothing. Otherwise it copies in 1 MiB reads, stores the byte total in the item's
 * "uploadedsize" blob entry, sends that update and logs the elapsed write time. A failed queue
 * update is only logged, so it never fails the save.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;

using MeldaRixAPILibrary = MeldaRix.Libraries.StorageCenter;

using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    public class FileSaver
    {
        private readonly ILogger<FileSaver> _logger;

        public FileSaver(ILogger<FileSaver> logger)
        {
            _logger = logger;
        }

        public FileSaverResponse SaveToDisk(  FileStream outputFileStream,
                                              Stream inputStream,
                                              byte[]? encryptionKeyBytes,
                                              bool isEncryptionDisabled,
                                              MeldaRixAPILibrary.QueueSvcHelpers.SFQItem localDiskQueueItem,
                                              string fileId)
        {
            // 1,048,576-byte (1 MiB) buffer; a Read may return fewer bytes than this, and only the
            // returned count is written.
            byte[] buffer = new byte[1048576];
            long bytesWritten = 0;
            // With encryption disabled the using variable is null, and the using statement skips
            // disposal. Otherwise the wrapper around outputFileStream is disposed when this block
            // ends, after the copy and the progress update.
            using (Stream? localDiskEncryptedStream = isEncryptionDisabled ? null : global::StorageCenter.Libraries.Encryption.GetDefaultEncryptionStream(outputFileStream, encryptionKeyBytes))
            {
                // Writes go to the encryption wrapper when there is one, and straight to the file
                // otherwise.
                Stream localDiskStreamToWriteTo = localDiskEncryptedStream ?? outputFileStream;

                MeldaRixAPILibrary.QueueSvcHelpers.SFQItem localDiskQitemRetrievedFromServer;
                string errorMessage;
                // The item is read before copying so that a queue item that has already been
                // removed stops the save early.
                string localDiskQItemRetrievedFromServerStatus =
                MeldaRixAPILibrary.QueueSvcHelpers.sendQSvcRequest(
                    "getQItem",
                    "QUEUE-SERVICE-KEY-PLACEHOLDER",
                    localDiskQueueItem, null);
                // The `as` cast yields null when the parsed value is not an SFQItem;
                // TryUpdateQueueData then skips the update.
                localDiskQitemRetrievedFromServer = MeldaRixAPILibrary.QueueSvcHelpers.GetValuesFromJSON(localDiskQItemRetrievedFromServerStatus, "getQItem", null, out errorMessage) as MeldaRixAPILibrary.QueueSvcHelpers.SFQItem;
                string itemNotFound = $"Item {localDiskQueueItem.QItemID} not found";
                // Only an error text containing exactly "Item <QItemID> not found" aborts. Any
                // other error falls through and the copy still runs.
                if (errorMessage.Contains(itemNotFound))
                {
                    // Returned before the copy loop, so no input bytes reach the file.
                    return new FileSaverResponse()
                    {
                        ErrorCode = 68,
                        ErrorMessage = $"CopyFile.SaveToDisk: Queue item not found. QItemID: {localDiskQueueItem.QItemID}, File ID: {fileId}"
                    };
                }

                Stopwatch copyWatch = new Stopwatch();
                copyWatch.Start();
                int count;
                // Reads until Read returns 0 at end of stream. For example, a 2.5 MiB input
                // typically arrives as reads of 1 MiB, 1 MiB and 0.5 MiB, followed by 0.
                while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    localDiskStreamToWriteTo.Write(buffer, 0, count);
                    bytesWritten += count;
                }
                copyWatch.Stop();
                // bytesWritten counts input (plaintext) bytes, not the encrypted size on disk. The
                // update runs before the encryption stream is disposed.
                TryUpdateQueueData(localDiskQitemRetrievedFromServer, bytesWritten);
                _logger.LogDebug($"SaveToDisk: QItemID: {localDiskQueueItem.QItemID}, File ID: {fileId},  File Size: {bytesWritten}, write time = {copyWatch.ElapsedMilliseconds} ms");
            }

            // An empty response (ErrorCode 0, ErrorMessage null) signals success.
            return new FileSaverResponse() { };
        }

        /// <summary>
        /// Writes bytesUploaded as a decimal string under "uploadedsize" in the item blob and sends
        /// updateQItem. A null item skips the update. Any exception is logged and swallowed because
        /// the value only reports progress.
        /// </summary>
        public void TryUpdateQueueData(MeldaRixAPILibrary.QueueSvcHelpers.SFQItem localDiskQitemRetrievedFromServer, long bytesUploaded)
        {
            try
            {
                if (localDiskQitemRetrievedFromServer != null)
                {
                    localDiskQitemRetrievedFromServer.AddToItemBlob("uploadedsize", bytesUploaded.ToString());
                    MeldaRixAPILibrary.QueueSvcHelpers.sendQSvcRequest(
                        "updateQItem",
                        "QUEUE-SERVICE-KEY-PLACEHOLDER",
                        localDiskQitemRetrievedFromServer, null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CopyFile.SaveToDisk::Ignoring Exception since its only used for progress.");
            }
        }
    }
}
