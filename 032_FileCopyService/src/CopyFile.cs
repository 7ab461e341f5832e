/*
 * Pulls a batch of items from a copy queue service, processes them in parallel, and moves each
 * file one of two ways. A "down" item downloads a file from the remote API into the local
 * persistent storage root. An "up" item uploads a local or storage-center file to the remote API.
 * The items live in copyQItems, which StartCopy fills and ProcessQueueItem consumes. Each item is
 * locked, re-read, processed and then deleted on success, or updated with an incremented retry
 * count and a numeric error code from the constants below. Later runs back off exponentially on
 * retried items and give up once the count passes three. FileCopy.SCConfig must already be loaded,
 * which StartCopy does, because every storage path below is built from its StorageLocation.
 */
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using FileCopyService.API;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.Security.Cryptography;
using System.Net;
using System.Web;
using Libraries = MeldaRix.Libraries.StorageCenter;
using PathSelection = MeldaRix.Libraries.StorageCenter.PathSelection;

namespace FileCopyService
{
    /// <summary>
    /// Holds the pending queue items and the degree of parallelism for one copy service instance.
    /// The instance runs the lock, transfer and complete cycle for each item.
    /// </summary>
    class CopyFile
    {
        /// <summary>
        /// Compared against FileSaverResponse.ErrorCode in getFile; any other value is copied into
        /// the caller's error code and the download counts as failed.
        /// </summary>
        public const int SUCCESS = 0;
        /// <summary>
        /// The tens digit groups each code by stage: 20s for getFileEx, 30s for the file lookup
        /// inside getFile, 49 and the 50s for key, stream and temp-folder steps, 60s for getFile in
        /// general, and 70s for uploads. The chosen code is stored as a string in the queue item's
        /// ErrorCode. It is sent with the terminal error notification once retries run out.
        /// </summary>
        public const int ERROR_getFileEx_Exception = 20;
        public const int ERROR_getFileEx_IOException = 21;
        public const int ERROR_getFileEx_OutOfMemoryException = 22;
        public const int ERROR_getFileEx_Platform_Failure = 28;
        public const int ERROR_getFileEx_Other_Failure = 29;
        public const int ERROR_getFile_GetById_Exception = 30;
        public const int ERROR_getFile_GetById_IOException = 31;
        public const int ERROR_getFile_GetById_OutOfMemoryException = 32;
        public const int ERROR_getFile_GetById_Platform_Failure = 38;
        public const int ERROR_getFile_GetById_Other_Failure = 39;
        public const int ERROR_getFile_GetEncKey_Failure = 49;
        public const int ERROR_getFile_DownloadLink_Exception = 51;
        public const int ERROR_getFile_DownloadLink_Failure = 52;
        public const int ERROR_getFile_ContentStream_Exception = 53;
        public const int ERROR_getFile_ContentStream_Failure = 54;
        public const int ERROR_getFile_FileStream_Exception = 55;
        public const int ERROR_getFile_FileStream_Failure = 56;
        public const int ERROR_getFile_TempDirCreation_Failure = 57;
        public const int ERROR_getFile_Exception = 60;
        public const int ERROR_getFile_IOException = 61;
        public const int ERROR_getFile_Other_Failure = 69;
        public const int ERROR_Upload_Exception = 70;
        public const int ERROR_Upload_IOException = 71;
        public const int ERROR_Upload_Other_Failure = 79;

        /// <summary>
        /// Shared by the parallel loop body. Each body only sets toBeRemoved on its own element.
        /// The list is changed only after Parallel.ForEach has returned, through RemoveAll, so it
        /// is never modified while being enumerated.
        /// </summary>
        private List<LocalQItem> copyQItems;
        /// <summary>
        /// Passed straight to ParallelOptions.MaxDegreeOfParallelism. There, -1 means no limit and
        /// 0 makes Parallel.ForEach throw, so the constructor argument must be -1 or positive.
        /// </summary>
        private int maxQPThreads = -1;
        private readonly FileService _fileService;
        private static string SCKeysFileName = "SCKeys.txt";

        /// <summary>
        /// The CopyFile constructor
        /// </summary>
        /// <param name="maxQPThreads">The number of threads to run simultaneously while downloading / uploading files</param>
        public CopyFile(int maxQPThreads)
        {
            // The list starts empty. Items are added only by StartCopy.
            copyQItems = new List<LocalQItem>();
            this.maxQPThreads = maxQPThreads;
            _fileService = new FileService();
        }

        /// <summary>
        /// Sends the terminal error notification and completes the queue item, improving
        /// testability by decoupling core logic from lower-level functions that would otherwise
        /// require mocking.
        /// </summary>
        /// <param name="sendErrorNotification">Sends a error notification email.</param>
        /// <param name="completeQueueItem">Removes the queue item.</param>
        internal static void SendTerminalErrorNotificationAndComplete(Action sendErrorNotification, Action completeQueueItem)
        {
            // A failure to notify is logged with only the exception type name and then swallowed,
            // so completeQueueItem still runs. An exception thrown by completeQueueItem itself is
            // not caught here and reaches the caller.
            try
            {
                sendErrorNotification();
            }
            catch (Exception ex)
            {
                Libraries.LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, $"Task {Task.CurrentId} - Failed to send terminal copy error notification: {ex.GetType().Name}");
            }

            // Complete the queue item independently of whether the notification was sent successfully.
            completeQueueItem();
        }

        /// <summary>
        /// Start Copying of Files
        /// </summary>
        public void StartCopy()
        {
            // StartCopy loads the storage configuration and fetches one batch of queue items into
            // copyQItems. It processes them synchronously and then re-enables the copy timer.
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::StartCopy Enter"));

            bool lStatus = true;
            bool httpStatus = OnPremise.IsMeldaRixReachable("CopySvcStatus");


            // The configuration is written into the static FileCopy.SCConfig that the later
            // path-building code reads. An exception whose message is exactly "Not Configured" is
            // logged and absorbed, leaving SCConfig as it was. Any other exception propagates out
            // of StartCopy before the timer line below is reached.
            try
            {
                FileCopy.SCConfig = QueueSvcHelpers.GetSCConfigfromReg();
            }
            catch (Exception ex)
            {
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("FileCopy::OnStart - Exception Occurred:{0} {1}", ex.Message, ex.StackTrace));
                if (ex.Message != "Not Configured") throw;
            }

            // A null config skips the queue fetch entirely. Execution still falls through to
            // re-enable the timer, so the next tick tries again.
            if (FileCopy.SCConfig == null)
            {

                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("Could not obtain the SC Config values"));
                lStatus = false;
            }
            else
            {
                lStatus = true;
            }
            if (lStatus)
            {

                string tempJson = string.Empty;
                //Get the queue items
                int batchSize = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["BatchSize"]);
                string jsonResponse = QueueSvcHelpers.sendQSvcRequest("getQItems", "17CC9C70-0486-4D5E-BD25-42C6F8074482", null, null, null, batchSize);

                string tempJsonStr = string.Empty;
                // The "as" cast turns any parse result that is not a list of SFQItem into null. A
                // null result is then handled the same as a failed request: logged, with nothing
                // processed.
                List<QueueSvcHelpers.SFQItem> qItems = QueueSvcHelpers.GetValuesFromJSON(jsonResponse, "getQItems", null, out tempJsonStr) as List<QueueSvcHelpers.SFQItem>;
                if (qItems != null)
                {
                    // Every fetched item is appended to copyQItems. ProcessQueueItem then works on
                    // the whole list, including anything still in it from earlier runs.
                    foreach (QueueSvcHelpers.SFQItem qItem in qItems)
                    {
                        copyQItems.Add(new LocalQItem(qItem, false));
                    }

                    ProcessQueueItem();
                }
                else
                {
                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("CopyFile::StartCopy Failed to get copy queue items"));
                }

            }

            // Runs on every path that reaches this line: missing config, failed fetch, or a
            // completed batch.
            FileCopy.CopyTimer.Enabled = true;

            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::StartCopy Exit"));
        }

        /// <summary>
        /// Process Queue Item
        /// </summary>
        public void ProcessQueueItem()
        {
            // ProcessQueueItem processes copyQItems in parallel. Each item goes through lock,
            // verify, optional back-off, transfer, and then delete, unlock or retry update.
            // Afterwards the handled items are dropped from the list.
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::ProcessQueueItem Enter"));

            // An empty or null list returns before the registry lookup and before any queue
            // requests are made.
            if (copyQItems == null)
            {
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("CopyFile::ProcessQueueItem - Null List: copyQItems"));
                return;
            }

            if (copyQItems.Count == 0)
            {
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Error, Libraries.LogMessageType.Information, string.Format("CopyFile::ProcessQueueItem - copyQItems.Count:{0}", copyQItems.Count));
                return;
            }

            //Get current server ID
            string lockServer = OnPremise.getRegistryValue("StorageCenterID", null);

            Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Information, string.Format("CopyFile::ProcessQueueItem - copyQItems.Count:{0}", copyQItems.Count));
            Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Information, string.Format("CopyFile::ProcessQueueItem - maxQPThreads:{0}", maxQPThreads));
            //Iterate all the items in the list
            Parallel.ForEach(copyQItems, new ParallelOptions { MaxDegreeOfParallelism = maxQPThreads }, sfq =>
            {
                string jsonResponse = string.Empty;
                string tempJson = string.Empty;
                QueueSvcHelpers.SFQItem sfqNewQItem = null;
                bool status = true;
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - Processing item ID: {sfq.item.QItemID}");

                try
                {
                    //Lock the item before doing anything. Update the QItem and modify stuff
                    if (string.IsNullOrEmpty(QueueSvcHelpers.sendQSvcRequest("updateQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", sfq.item, null, null, 0)))
                        status = false;

                    if (status)
                    {
                        try
                        {
                            // The item is re-read after locking so the checks below see the
                            // server's current LockServerID, RetryTimeStamp and item blob, rather
                            // than the copy from the batch fetch.
                            jsonResponse = QueueSvcHelpers.sendQSvcRequest("getQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", sfq.item, null, null, 0);
                            sfqNewQItem = QueueSvcHelpers.GetValuesFromJSON(jsonResponse, "getQItem", null, out tempJson) as QueueSvcHelpers.SFQItem;
                            //Update the status
                            if (sfqNewQItem != null)
                            {
                                //Check lock server and retry timestamp
                                if (string.Compare(lockServer, sfqNewQItem.LockServerID, true) == 0
                                    && (long.Parse(DateTime.Now.ToUniversalTime().Ticks.ToString()) <= long.Parse(sfqNewQItem.RetryTimeStamp))
                                )
                                {
                                    //There is no need to update the items here. its already updated above
                                }
                                else
                                {
                                    status = false;
                                }
                            }
                            else
                            {
                                status = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while re-reading or checking the item leaves status
                            // false. The body then skips the transfer and sends the unlock
                            // request.
                            Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Exception thrown while locking QItem before deleting: {sfq.item.QItemID}, Message: {ex.Message} Stack: {ex.StackTrace}");
                            status = false;
                        }
                    }

                    if (status)
                    {
                        // if copy was successful then delete, else update
                        int getFileErrCode = 0;
                        string getFileErrMsg = string.Empty;
                        // From here on, sfqNewQItem is the re-read item. All transfer parameters
                        // come from its blob, and every later retry update or delete is sent with
                        // it.
                        Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - Item Blob {string.Join("|", sfqNewQItem.ItemBlob)}");
                        // Each of these keys may be absent. The code below uses direction, bucket
                        // and the ids without null checks, so a missing one either picks the
                        // unknown-direction branch or throws into the outer catch.
                        string subdomain = sfqNewQItem.GetFromItemBlob("subdomain");
                        string zoneid = sfqNewQItem.GetFromItemBlob("zoneid");
                        string opid = sfqNewQItem.GetFromItemBlob("opid");
                        string bucket = sfqNewQItem.GetFromItemBlob("bp");
                        string direction = sfqNewQItem.GetFromItemBlob("direction");
                        string fileid = sfqNewQItem.GetFromItemBlob("fileid");
                        string newfileaccountid = sfqNewQItem.GetFromItemBlob("accountid");
                        string pid = sfqNewQItem.GetFromItemBlob("pid");
                        string remoteFilepath = sfqNewQItem.GetFromItemBlob("filepath");
                        string filename = sfqNewQItem.GetFromItemBlob("filename");
                        // Missing "retrycount" means first attempt. A non-numeric value throws
                        // here, and the outer catch then records a retry with the error.
                        int retryCount = sfqNewQItem.GetFromItemBlob("retrycount") == null ? 0 : int.Parse(sfqNewQItem.GetFromItemBlob("retrycount"));
                        // The zone secret is read once per item and carried in the context.
                        // GetFileFromStorageCenter later uses it to sign request parameters and
                        // derive part keys.
                        string zoneSecret = OnPremise.GetZoneSecret();
                        // The full bucket path is kept because the loop below shortens bucket to a
                        // single segment. The cloud-storage upload branch needs the unshortened
                        // path as its base path.
                        string originalBucketPath = bucket;

                        // Keeps the last segment that is neither empty nor "s3". Example:
                        // "s3\alpha\beta" gives "beta". If no segment qualifies, as with "s3\",
                        // bucket keeps the original string.
                        foreach (string compPath in bucket.Split('\\'))
                        {
                            if (compPath != "" && compPath != "s3")
                                bucket = compPath;
                        }

                        // The same context serves the metadata lookup, download, upload and
                        // notification calls for this item.
                        SFContext context = getSFContext(subdomain, zoneid, zoneSecret, opid);

                        //If there is a error in retrying, exit the loop, update Retry Count
                        //SD-25943
                        if (retryCount != 0)
                        {
                            // Example: failures stored counts 1, 2, 3 and then 4. A run that reads
                            // 4 gives up and sends the ErrorCode and ErrorMsg stored by the last
                            // failure. It then deletes the item and returns before any transfer.
                            if (retryCount > 3)
                            {
                                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - Failed to copy. Giving up.");
                                SendTerminalErrorNotificationAndComplete(
                                    sendErrorNotification: () => sendErrorNotification(context, opid, sfqNewQItem.ErrorCode, sfqNewQItem.ErrorMsg),
                                    completeQueueItem: () =>
                                    {
                                        Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - Trying to remove QItem ID {sfqNewQItem.QItemID}");
                                        QueueSvcHelpers.sendQSvcRequest("deleteQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", sfqNewQItem, null, null, 0);
                                    });

                                sfq.toBeRemoved = true;
                                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                return;
                            }
                            else if (retryCount < 0)
                            {
                                retryCount = 0;
                            }
                            else
                            {
                                // Waits 10 × 2^retryCount seconds: 20 s for a count of 1, 40 s for
                                // 2 and 80 s for 3. The sleep holds one of the maxQPThreads worker
                                // slots, so other items wait for it.
                                System.Threading.Thread.Sleep((10 * (int)(Math.Pow(2, retryCount))) * 1000);
                            }
                        }

                        if (direction == "down")
                        {
                            // The "down" branch looks up the file's metadata, downloads and
                            // decrypts it into a temp folder, and moves it under the persistent
                            // storage root. It then notifies the API and may enqueue an upload
                            // item from the acknowledgement.
                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - direction = down. Cloud or Private to Private copy");

                            //Get File info
                            MeldaRixApiV1File sfFile = null;
                            try
                            {
                                // Deleted files are included in the lookup. The exception type
                                // picks one of the 20s codes below, and the message records only
                                // the type name and file id.
                                sfFile = getFileEx(context, fileid, true);
                            }
                            catch (Exception ex)
                            {
                                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Exception: \n{ex.Message} \n{ex.StackTrace}");
                                if (ex is SDKException)
                                    getFileErrCode = ERROR_getFileEx_Platform_Failure;
                                else if (ex is IOException)
                                    getFileErrCode = ERROR_getFileEx_IOException;
                                else if (ex is OutOfMemoryException)
                                    getFileErrCode = ERROR_getFileEx_OutOfMemoryException;
                                else
                                    getFileErrCode = ERROR_getFileEx_Exception;

                                getFileErrMsg = $"CopyFile.getFileEx: Caught {ex.GetType().Name} while retrieving file info for FileID {fileid}";
                            }

                            // A null result covers both a thrown exception and a plain null
                            // return. Code 29 is used only when the catch above set nothing.
                            if (sfFile == null)
                            {
                                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Could not retrieve file info. File ID: {fileid}");
                                if (getFileErrCode == 0)
                                {
                                    getFileErrCode = ERROR_getFileEx_Other_Failure;
                                    getFileErrMsg = $"CopyFile.getFileEx: Could not retrieve file info. File ID: {fileid}";
                                }

                                // The retry update records the failure and returns without
                                // reaching the delete or unlock at the end of the body. The next
                                // run then backs off according to the new count.
                                updateRetryCountAndError(sfqNewQItem, retryCount, getFileErrCode, getFileErrMsg);
                                sfq.toBeRemoved = true;
                                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                return;
                            }

                            // Read here to decide the destination extension. getFile reads the
                            // same setting again for its own key decision.
                            bool isEncrDisabled = OnPremise.IsEncrDisabled();

                            string sfFileName = null;
                            // A supplied destfilepath is used as is, and its file name is taken
                            // from it. Otherwise a name is generated and placed under a path
                            // chosen from the account id.
                            string sfFilePath = sfqNewQItem.GetFromItemBlob("destfilepath");
                            if (string.IsNullOrWhiteSpace(sfFilePath))
                            {
                                // build new SFFilePath from account ID
                                sfFileName = "fi" + System.Guid.NewGuid().ToString().Substring(2);
                                // The name is "fi" followed by a GUID string without its first two
                                // characters. Example: a GUID starting "3f2504e0-" yields
                                // "fi2504e0-…", still 36 characters long.
                                sfFilePath = PathSelector.Instance.MakeFilePath(newfileaccountid, sfFileName);
                            }
                            else
                            {
                                // build new sffilename from SFFilePath
                                sfFileName = SFPathUtils.GetFileNameFromSFPath(sfFilePath);
                            }

                            //Download the file
                            string fileLocation = FileCopy.SCConfig.StorageLocation;
                            // Each download gets its own copy-<guid> folder under the storage
                            // location. getFile creates that folder and writes content.tmp into
                            // it, so parallel items never share a temp path.
                            string localPath = Path.Combine(fileLocation, @"files\copy-" + System.Guid.NewGuid().ToString());
                            // Both outputs are reset so a code left over from the getFileEx step
                            // cannot be mistaken for a getFile failure.
                            getFileErrCode = 0;
                            getFileErrMsg = string.Empty;
                            // The file is looked up again by id inside getFile. The storage key
                            // derived from sfFilePath selects the encryption key material for the
                            // decrypted write.
                            FileInfo fileContent = getFile(context, sfFile.Id, localPath, bucket, PathSelector.ConvertSFFilePathToKey(sfFilePath), sfqNewQItem, out getFileErrCode, out getFileErrMsg, true);
                            // Null means getFile failed. A zero code gets the generic 69 so the
                            // stored error is never empty.
                            if (fileContent == null)
                            {
                                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Could not download file. File ID {sfFile.Id}");
                                if (getFileErrCode == 0)
                                {
                                    getFileErrCode = ERROR_getFile_Other_Failure;
                                    getFileErrMsg = $"Could not get the file. Direction = down. File ID: {fileid}";
                                }

                                updateRetryCountAndError(sfqNewQItem, retryCount, getFileErrCode, getFileErrMsg);
                                sfq.toBeRemoved = true;
                                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                return;
                            }
                            // The destination is the local cache name for the bucket and path
                            // inside the persistent storage directory. When encryption is on, the
                            // extension from the encryption library is appended.
                            string destFilePath = Path.Combine(fileLocation, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(bucket, sfFilePath));
                            //Updated the enc extension below to use .aenc as configured in the registry to match the extn on the CP
                            if (!isEncrDisabled)
                                destFilePath = destFilePath + StorageCenter.Libraries.Encryption.GetEncryptedFileExtensionToUse();

                            // SD-27838 harden SF-sourced filename before copying to storage center
                            var fullDest = Path.GetFullPath(destFilePath);
                            // GetFullPath resolves "." and ".." segments before the prefix test.
                            // Example: with root C:\data\persist, a destination of
                            // C:\data\persist\..\x becomes C:\data\x and is rejected. The added
                            // separator also rejects a sibling such as C:\data\persist2.
                            var rootDir = Path.GetFullPath(Path.Combine(fileLocation, PathSelector.PersistentStorageDirName)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            // Throwing here is caught by the outer handler. The item's retry
                            // count and error are then updated, and the downloaded temp file is
                            // left in place.
                            if (!fullDest.StartsWith(rootDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                throw new UnauthorizedAccessException("FileCopy destination escapes storage root: '" + fullDest + "'");

                            // The parent folder is created because the cache file name can include
                            // subfolders that do not exist yet.
                            string parent = Path.GetDirectoryName(destFilePath);

                            if (!Directory.Exists(parent))
                            {
                                Directory.CreateDirectory(parent);
                            }

                            // Overwrites any existing file at the destination. The temp
                            // content.tmp is deleted only after the copy succeeds.
                            fileContent.CopyTo(destFilePath, true);
                            fileContent.Delete();

                            // sendNotification copies ZoneId and ParentId into the "zid" and "pid"
                            // metadata. They are set from the queue item so the notification names
                            // the target zone and parent rather than the source file's.
                            sfFile.ZoneId = zoneid;
                            sfFile.ParentId = pid;
                            string ack = string.Empty;
                            ack = sendNotification(context, sfFile, opid, sfFilePath, bucket);

                            MeldaRixUploadAcknowledgement acknowledgement = null;
                            // Acknowledgement problems below are only logged. status stays true,
                            // so the queue item is still deleted at the end of the body.
                            acknowledgement = MeldaRixUploadAcknowledgement.FromXmlString(ack);
                            if (acknowledgement != null && acknowledgement.SavedFiles != null && acknowledgement.SavedFiles.Length > 0)
                            {
                                // Only the first saved item is examined. If it is not an
                                // ItemUpload, nothing is enqueued and nothing is logged.
                                if (acknowledgement.SavedItems != null && acknowledgement.SavedItems.Items.Length > 0)
                                {
                                    //ONLY FILES ARE SUPPORTED RIGHT NOW
                                    try
                                    {
                                        IDownloadItem item = acknowledgement.SavedItems.Items[0];
                                        if (item is ItemUpload)
                                        {
                                            ItemUpload itemUpload = item as ItemUpload;

                                            //We have a successful scan..enqueue
                                            DateTime dt = DateTime.Now;
                                            // The new upload item's timestamp is the current UTC
                                            // tick count as a decimal string, the same format the
                                            // lock check above parses.
                                            dt = dt.ToUniversalTime();
                                            string retryTimeStamp = dt.Ticks.ToString();
                                            QueueSvcHelpers.SFQItem sfqItem = new QueueSvcHelpers.SFQItem(sfFileName, "upload",
                                                                                                          retryTimeStamp, "None", "None",
                                                                                                          string.Empty, string.Empty, "0", string.Empty,
                                                                                                          "None", "1");
                                            // The blob carries what the upload consumer needs: the
                                            // saved item's name, id and path, the shortened bucket
                                            // and the host subdomain from this context.
                                            sfqItem.AddToItemBlob("filename", itemUpload.Filename);
                                            sfqItem.AddToItemBlob("fileid", itemUpload.FileID);
                                            sfqItem.AddToItemBlob("filepath", itemUpload.FilePath);
                                            sfqItem.AddToItemBlob("bucket", bucket);
                                            sfqItem.AddToItemBlob("meldarixhost", context.Subdomain);
                                            QueueSvcHelpers.AddItemToUploadQueues(sfqItem);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here is logged but does not undo the finished
                                        // copy or the notification, and the queue item is still
                                        // deleted.
                                        Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception,
                                                                      $"Task {Task.CurrentId} - Not populating upload queue. OpId:{opid} fileId:{fileid} fileName:{filename} Exception:{ex.Message} {ex}");
                                    }
                                }
                                else
                                {
                                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception,
                                                                  $"Task {Task.CurrentId} - Error in acknowledgement - Empty SavedItems.  Not populating upload queue. OpId:{opid} fileId:{fileid} fileName:{filename}");
                                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception,
                                                                  $"Task {Task.CurrentId} - MeldaRix returned the following acknowledgement. This was unexpected.\r\n\r\n{ack}");
                                }
                            }
                            else
                            {
                                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception,
                                                              $"Task {Task.CurrentId} - Error in acknowledgement - Null acknowledgement or Empty SavedFiles. Not populating upload queue. OpId:{opid} fileId:{fileid} fileName:{filename}");
                                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception,
                                                              $"Task {Task.CurrentId} - MeldaRix returned the following acknowledgement. This was unexpected.\r\n\r\n{ack}");
                            }
                        }
                        else if (direction == "up")
                        {
                            // The "up" branch has two sources. With cloud storage enabled, the
                            // file is first fetched from the storage center over HTTP. Otherwise
                            // it is read straight from the local persistent storage.
                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - direction = up. Private to Cloud copy");
                            #region PrivateCloudCopy
                            if (OnPremise.IsCloudStorageEnabled())
                            {
                                //Download the file from SC
                                string tempfileLocation = FileCopy.SCConfig.StorageLocation;
                                // The "N" format gives a GUID with no hyphens, so the folder is
                                // files\cp-<32 hex digits>.
                                string localPath = Path.Combine(tempfileLocation, "files", "cp-" + System.Guid.NewGuid().ToString("N"));
                                Directory.CreateDirectory(localPath);

                                string tempfilepath = Path.Combine(localPath, "tempfile");

                                MeldaRixApiV1File sfFile = null;
                                try
                                {
                                    // Uses the unshortened bucket path as the base path. The
                                    // five-argument newFile overload uploads the fetched temp file
                                    // as is, with no decryption step.
                                    GetFileFromStorageCenter(context, originalBucketPath, remoteFilepath, tempfilepath);

                                    sfFile = newFile(context, pid, tempfilepath, filename, sfqNewQItem);
                                }
                                catch (Exception ex)
                                {
                                    // Only exceptions that escape GetFileFromStorageCenter reach
                                    // here, because newFile catches its own upload exceptions and
                                    // returns null. An upload failure therefore ends up as code 79
                                    // below.
                                    getFileErrCode = (ex is IOException) ? ERROR_Upload_IOException : ERROR_Upload_Exception;
                                    getFileErrMsg = $"Caught {ex.GetType().Name} while trying to upload file";
                                }

                                // delete the temporary directory that we downloaded the file to
                                try
                                {
                                    // The temp folder is removed before the result is checked, so
                                    // both success and failure leave no downloaded copy behind. A
                                    // failed delete is only logged.
                                    if (Directory.Exists(localPath))
                                    {
                                        Directory.Delete(localPath, true);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Exception deleting temp file: \n{tempfilepath.ToString()} \n{ex.Message} \n{ex.StackTrace}");
                                }

                                if (sfFile == null)
                                {
                                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Could not upload file");
                                    if (getFileErrCode == 0)
                                    {
                                        getFileErrCode = ERROR_Upload_Other_Failure;
                                        getFileErrMsg = $"Could not upload file";
                                    }

                                    // Same retry path as the download branch. The body returns
                                    // without deleting or unlocking the item.
                                    updateRetryCountAndError(sfqNewQItem, retryCount, getFileErrCode, getFileErrMsg);
                                    sfq.toBeRemoved = true;
                                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                    return;
                                }
                            }
                            else
                            {
                                string fileLocation = FileCopy.SCConfig.StorageLocation;
                                // The source is resolved with the same cache-name rule the "down"
                                // branch uses for destinations. It gets the same root containment
                                // test.
                                string filepath = Path.Combine(fileLocation, PathSelection.PathSelector.PersistentStorageDirName, PathSelection.SFPathUtils.MakeLocalCacheFilenameForSFFilePath(bucket, remoteFilepath));
                                var fullSrc = Path.GetFullPath(filepath);
                                var srcRoot = Path.GetFullPath(Path.Combine(fileLocation, PathSelection.PathSelector.PersistentStorageDirName)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                                // This throw is outside the inner try, so the outer catch handles
                                // it. That catch records a retry with code 60.
                                if (!fullSrc.StartsWith(srcRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                    throw new UnauthorizedAccessException("FileCopy read path escapes storage root: '" + fullSrc + "'");
                                MeldaRixApiV1File sfFile = null;
                                try
                                {
                                    // pre-flight existence check before decision logic
                                    if (!File.Exists(filepath))
                                    {
                                        // The plain file is preferred, then the ".aenc" variant,
                                        // then ".s3enc". The seven-argument newFile checks this
                                        // extension to decide whether to decrypt before uploading.
                                        if (File.Exists(filepath + ".aenc"))
                                        {
                                            filepath = filepath + ".aenc";
                                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - The file will be decrypted (AES) before uploading");
                                        }
                                        else if (File.Exists(filepath + ".s3enc"))
                                        {
                                            filepath = filepath + ".s3enc";
                                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - The file will be decrypted (RC4) before uploading");
                                        }
                                        else
                                        {
                                            Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - File {filepath} not found in storage");
                                            // When no variant exists, the item is only marked for
                                            // removal from the local list. This return neither
                                            // deletes nor updates the queue item.
                                            sfq.toBeRemoved = true;
                                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                            return;
                                        }
                                    }

                                    // newFile returns null rather than throwing when decryption or
                                    // the upload fails. Such failures get code 79 below, not a 70s
                                    // code from the catch.
                                    sfFile = newFile(context, pid, filepath, filename, remoteFilepath, bucket, sfqNewQItem);
                                }
                                catch (Exception ex)
                                {
                                    getFileErrCode = (ex is IOException) ? ERROR_Upload_IOException : ERROR_Upload_Exception;
                                    getFileErrMsg = $"Caught {ex.GetType().Name} while trying to upload file";
                                }

                                if (sfFile == null)
                                {
                                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Could not upload file");
                                    if (getFileErrCode == 0)
                                    {
                                        getFileErrCode = ERROR_Upload_Other_Failure;
                                        getFileErrMsg = $"Could not upload file";
                                    }

                                    updateRetryCountAndError(sfqNewQItem, retryCount, getFileErrCode, getFileErrMsg);
                                    sfq.toBeRemoved = true;
                                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                                    return;
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Unknown direction");
                            // An unrecognized direction is stored with code 20 and a message
                            // naming the direction. It therefore follows the normal retry and
                            // give-up cycle.
                            updateRetryCountAndError(sfqNewQItem, retryCount, ERROR_getFileEx_Exception, $"CopyFile: Direction '{direction}' is not supported. AsyncOperation ID: {opid}.");
                            sfq.toBeRemoved = true;
                            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                            return;
                        }
                    }


                }
                catch (Exception ex)
                {
                    // Catches anything thrown in the transfer steps, including the
                    // root-containment throws. It catches an int.Parse failure on retrycount too.
                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Task {Task.CurrentId} - Exception: \n{ex.Message} \n{ex.StackTrace}");
                    if (sfqNewQItem != null)
                    {
                        // TryParse yields 0 for a missing or non-numeric count, and a negative
                        // count is clamped to 0. Example: a retrycount of "abc" throws at the
                        // parse above, becomes 0 here and is stored as 1.
                        int.TryParse(sfqNewQItem.GetFromItemBlob("retrycount"), out int failedRetryCount);
                        updateRetryCountAndError(sfqNewQItem, failedRetryCount < 0 ? 0 : failedRetryCount,
                                                 (ex is IOException) ? ERROR_getFile_IOException : ERROR_getFile_Exception,
                                                 $"CopyFile: Caught {ex.GetType().Name} while copying file");
                    }
                    // If the failure happened before the item was re-read, sfqNewQItem is null and
                    // no queue request is made. The item is only dropped from the local list.
                    sfq.toBeRemoved = true;
                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
                    return;
                }

                //Delete the item on successful copy
                if (status)
                {
                    // Reached with status true only after a transfer branch finished without
                    // returning early. The item is deleted from the queue.
                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} - Trying to remove QItem ID {sfqNewQItem.QItemID}");
                    QueueSvcHelpers.sendQSvcRequest("deleteQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", sfqNewQItem, null, null, 0);
                }
                else
                {
                    // The unlock is sent with the re-read item when there is one, otherwise with
                    // the batch copy.
                    if (string.IsNullOrEmpty(QueueSvcHelpers.sendQSvcRequest("updateQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", (sfqNewQItem != null ? sfqNewQItem : sfq.item), null, "unlock", 0)))
                        status = false;
                }

                // Marks the item so RemoveAll drops it after the parallel loop.
                sfq.toBeRemoved = true;
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Task {Task.CurrentId} Exit");
            }
            );

            // Runs after every worker has finished. Items marked by any path above are dropped, so
            // the next StartCopy works only on newly fetched items.
            copyQItems.RemoveAll(x => x.toBeRemoved == true);
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::ProcessQueueItem Exit"));
            return;

        }


        /// <summary>
        /// Gets a file from StorageCenter
        /// </summary>
        public void GetFileFromStorageCenter(SFContext context, string basePath, string filePath, string localPath)
        {

            // GetFileFromStorageCenter downloads a file from the storage center handler in parts.
            // It decrypts each part with a per-part key and appends it to localPath until the
            // total size from the first response has been received.
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"GetFileFromStorageCenter: starting(OpId:{context.OperationId})");

            string outerRc = "";
            // The first request is sent as part -2 with no rc parameter. After a 200 response,
            // index becomes 1 and then counts up by one per part.
            int index = -2;
            string meldarixCopyURL = "development"; //hard coded value to  test in dev as the copy service is running in HA

            string zoneSecret = context.ZoneSecret;
            CloudStorage cloudStorage = new CloudStorage();

            string secretPhrase = StorageCenter.InitializationVector.GetInitializationVector(null);

            // The base path and file path are URL-encoded into p and f. The parameter a below is a
            // hash over the zone secret, the "Retrieve" action and both paths.
            string requestUrl = string.Format("{0}/{1}?k={2}&p={3}&f={4}", FileCopy.SCConfig.StorageCenterUrl.TrimEnd('/'), "RetrieveSC2SC.ashx", HttpUtility.UrlEncode(meldarixCopyURL), HttpUtility.UrlEncode(basePath), HttpUtility.UrlEncode(filePath));

            string actionHash = StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(zoneSecret, "Retrieve", basePath, filePath);

            string actionUrl = string.Format("{0}&a={1}", requestUrl, actionHash);

            MeldaRixRC4 decrypter = new MeldaRixRC4();

            string keyAttribute = null;
            int httpStatus;
            int textRead;
            int retryCnt;

            HttpWebRequest Connection;
            HttpWebResponse Response;
            byte[] mem ;
            byte[] textBin;
            byte[] textBinDecrypted;
            long TotalBytesReceive = 0L;
            long TotalTextReadBytes = 0L;
            long BlockSize = 0L;

            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Opening output file: {localPath}");
            // FileMode.Create truncates any existing file, and FileShare.None keeps other handles
            // out until the whole download is written.
            using (var outputFile = new FileStream(localPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                do
                {
                    retryCnt = 0;

                    string tempUrl = string.Format("{0}&part={1}", actionUrl, index);
                    // The first request derives its key with part label "0" and sends no rc. Later
                    // requests derive a key for the current index and pass back the rc value from
                    // the first response.
                    if (!outerRc.Equals(""))
                    {
                        keyAttribute = StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(zoneSecret, "file-key", basePath, filePath, index.ToString());
                        decrypter.Key = cloudStorage.GetRawKeyBytes(keyAttribute, secretPhrase);


                        tempUrl = string.Format("{0}&rc={1}", tempUrl, outerRc);
                    }
                    else
                    {
                        keyAttribute = StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(zoneSecret, "file-key", basePath, filePath, "0");
                        decrypter.Key = cloudStorage.GetRawKeyBytes(keyAttribute, secretPhrase);
                    }

                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Sending request: {tempUrl}");
                    Connection = (HttpWebRequest)WebRequest.Create(tempUrl);
                    // 36,000,000 ms is 10 hours. The same timeout applies to each part request.
                    Connection.Timeout = 36000000; //10 hrs. SD-37765                     
                    Response = (HttpWebResponse)Connection.GetResponse();

                    httpStatus = (int)Response.StatusCode;

                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Response status: {httpStatus}");

                    // Only the first response sets the rc value, total size and block size.
                    // long.Parse throws if the size or block size header is missing, and the
                    // exception leaves this method.
                    if (outerRc.Equals(""))
                    {
                        outerRc = Response.GetResponseHeader("X-MeldaRix-RC");
                        TotalBytesReceive = long.Parse(Response.GetResponseHeader("X-MeldaRix-Size"));
                        BlockSize = long.Parse(Response.GetResponseHeader("X-MeldaRix-Blocksize"));
                    }

                    // Network reads go through a 131,072-byte buffer. The decrypted part is
                    // gathered into a buffer of BlockSize bytes.
                    mem = new byte[0x20000]; //128 kbytes
                    textBin = new byte[0x20000];
                    textBinDecrypted = new byte[BlockSize];

                    using (var ResponseStream = Response.GetResponseStream())
                    {
                        TotalTextReadBytes = 0;
                        do
                        {
                            textRead = ResponseStream.Read(mem, 0, mem.Length);
                            if (textRead > 0)
                            {
#pragma warning disable CA1416 // This call isn't supported on all platforms
                                // The decrypter keeps its state across reads within a part. It
                                // gets a fresh key before each request, so every part decrypts
                                // from the start of its own key stream.
                                decrypter.TransformBlock(mem, 0, textRead, textBin, 0);
#pragma warning restore CA1416 // This call isn't supported on all platforms

                                // Copies decrypted bytes at the running offset in the part,
                                // stopping at BlockSize. TotalTextReadBytes keeps counting every
                                // byte received from the response.
                                for (int i = ((int)TotalTextReadBytes), j = 0; j < textRead && i < BlockSize; j++, i++)
                                {
                                    textBinDecrypted[i] = textBin[j];
                                }
                                TotalTextReadBytes += textRead;
                            }
                        } while (textRead > 0);
                    }
                    
                    Response.Close();
                    // On 200, the received byte count is subtracted from the remaining total and
                    // the part is written out. Example: size 250,000 and block 100,000 need part
                    // -2, then parts 1 and 2, leaving 150,000, 50,000 and then 0.
                    if (httpStatus == 200)
                    {
                        if (index == -2)
                        {
                            index = 1; // starting index begins with 1
                        }
                        else
                        {
                            index++;
                        }
                        TotalBytesReceive = TotalBytesReceive - TotalTextReadBytes;
                        outputFile.Write(textBinDecrypted, 0, (int)TotalTextReadBytes);
                    }
                    else
                    {
                        // For any status other than 200, the loop stops when the remaining total
                        // fits in one block. It also stops once the retry count exceeds five.
                        retryCnt++;
                        if (retryCnt > 5 || TotalBytesReceive <= BlockSize)
                        {
                            TotalBytesReceive = 0;
                            break;
                        }
                    }

                } while (TotalBytesReceive > 0);

                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"GetFileFromStorageCenter Done - {outputFile.Length} Bytes. {localPath}");
            }
        }

        #region ApiWrapperFunctions

        /// <summary>
        /// getSFContext packs the zone id and secret into a Zone and builds the context with
        /// subdomain and operation id.
        /// </summary>
        private SFContext getSFContext(string subdomain, string zoneid, string secret, string opid)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getSFContext Enter"));
            Zone zone = new Zone();
            zone.Id = zoneid;
            zone.Secret = secret;

            SFContext context = new SFContext(subdomain, zone, opid);
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getSFContext Exit"));
            return context;
        }

        /// <summary>
        /// getFileEx returns null without calling the service when the context or file id is null.
        /// Exceptions from GetById reach the caller, which maps them to the 20s codes.
        /// </summary>
        private MeldaRixApiV1File getFileEx(SFContext context, string fileid, bool includeDeleted = false)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getFileEx Enter"));
            MeldaRixApiV1File sfFile = null;
            if (context != null && fileid != null)
            {
                sfFile = _fileService.GetById(context, fileid, includeDeleted);
            }
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getFileEx Exit"));
            return sfFile;
        }

        /// <summary>
        /// getFile downloads the file content into localpath\content.tmp and returns its FileInfo.
        /// On failure it returns null with errorCode and errorMsg set. Exceptions inside are caught
        /// and turned into codes rather than thrown.
        /// </summary>
        private FileInfo getFile(SFContext context, string fileid, string localpath, string bucket, string fileKey, QueueSvcHelpers.SFQItem sfq, out int errorCode, out string errorMsg, bool includeDeleted = false)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getFile Enter"));
            MeldaRixApiV1File sfFile = null;
            FileMode fm = FileMode.Create;
            FileInfo fi = null;
            Stream content = null;
            FileStream outputFile = null;
            string tempPath = null;

            errorCode = 0;
            errorMsg = string.Empty;

            try
            {
                // The temp path is computed before the first call that can fail. The finally block
                // can then remove a partial content.tmp on any failure.
                tempPath = Path.Combine(localpath, "content.tmp");

                if (context != null && fileid != null)
                {
                    try
                    {
                        sfFile = _fileService.GetById(context, fileid, includeDeleted);
                    }
                    catch (Exception ex)
                    {
                        // The specific 30s code is set before the rethrow. The outer catch keeps
                        // it because it only fills in a code when errorCode is still zero.
                        if (ex is SDKException)
                            errorCode = ERROR_getFile_GetById_Platform_Failure;
                        else if (ex is IOException)
                            errorCode = ERROR_getFile_GetById_IOException;
                        else if (ex is OutOfMemoryException)
                            errorCode = ERROR_getFile_GetById_OutOfMemoryException;
                        else
                            errorCode = ERROR_getFile_GetById_Exception;

                        errorMsg = $"CopyFile.getFile: Caught {ex.GetType().Name} while retrieving file info for FileID {fileid}";
                        throw;
                    }
                }

                // Also reached when the context or id is null, since the lookup is then skipped.
                if (sfFile == null)
                {
                    errorCode = ERROR_getFile_GetById_Other_Failure;
                    errorMsg = $"CopyFile.getFile: Could not retrieve file info. File ID: {fileid}";
                    return null;
                }

                byte[] encKey = null;
                // It starts as true so that a throw from GetEncrPartFromKey or from reading the
                // setting skips the key-failure code. The outer catch then records the general
                // code 60 or 61 instead.
                bool isEncrDisabled = true;

                try
                {
                    string encSFFPathPart = SFPathUtils.GetEncrPartFromKey(fileKey);
                    isEncrDisabled = OnPremise.IsEncrDisabled();
                    if (isEncrDisabled == false)
                    {
                        // The key is derived from the bucket and the encryption part of the
                        // storage key. With encryption disabled it stays null and SaveToDisk gets
                        // the disabled flag.
                        encKey = StorageCenter.Libraries.Encryption.CreateEncryptionKey(bucket, encSFFPathPart, string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    if (isEncrDisabled == false && encKey == null)
                    {
                        errorCode = ERROR_getFile_GetEncKey_Failure;
                        errorMsg = $"CopyFile.getFile: Caught {ex.GetType().Name} while retrieving encryption key. File ID: {fileid}";
                    }
                    throw;
                }

                try
                {
                    // Creating a folder that already exists does nothing, so a retry into the same
                    // localpath does not fail here.
                    Directory.CreateDirectory(localpath);
                }
                catch (Exception ex)
                {
                    errorCode = ERROR_getFile_TempDirCreation_Failure;
                    errorMsg = $"CopyFile.getFile: Caught {ex.GetType().Name} while creating temporary folder.";
                    throw;
                }

                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"CopyFile::Downloading file {sfFile.Name}, {sfFile.Id}");

                // The service fills errorCode and errorMsg itself. A null stream returns at once
                // with its values, after the finally block has run.
                content = _fileService.GetContentStream(context, sfFile, out errorCode, out errorMsg);
                if (content == null)
                {
                    return null;
                }

                try
                {
                    outputFile = new FileStream(tempPath, fm);
                }
                catch (Exception ex)
                {
                    errorCode = ERROR_getFile_FileStream_Exception;
                    errorMsg = $"CopyFile.getFile: Caught {ex.GetType().Name} while trying to create FileStream. File ID: {fileid}";
                    throw;
                }

                // SaveToDisk writes the content, decrypted with encKey unless encryption is
                // disabled, into the output stream. Any non-SUCCESS code is passed back as the
                // method's error.
                FileSaverResponse response = new FileSaver().SaveToDisk(outputFile, content, encKey, isEncrDisabled, sfq, fileid);
                if (response.ErrorCode != SUCCESS)
                {
                    errorCode = response.ErrorCode;
                    errorMsg = response.ErrorMessage;
                    return null;
                }

                fi = new FileInfo(tempPath);
            }
            catch (Exception ex)
            {
                // Keeps the more specific code when an inner step already set one. Otherwise the
                // exception becomes 61 for I/O errors or 60 for anything else.
                if (errorCode == 0)
                {
                    errorCode = (ex is IOException) ? ERROR_getFile_IOException : ERROR_getFile_Exception;
                    errorMsg = $"CopyFile.getFile: Caught {ex.GetType().Name}. File ID: {fileid}";
                }

                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"CopyFile.getFile failed. fileid:{fileid}, localPath{localpath}, bucket:{bucket}, fileKey:{fileKey}, includeDeleted{includeDeleted}");
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, $"Exception: \n{ex.Message} \n{ex.StackTrace}");
            }
            finally
            {
                try
                {
                    // Failing to close either stream turns a success into a failure. fi is cleared
                    // and a 60 or 61 code is recorded, because content.tmp may be incomplete.
                    if (outputFile != null)
                    {
                        outputFile.Close();
                    }
                }
                catch (Exception ioe)
                {
                    if (fi != null)
                    {
                        fi = null;
                        errorCode = (ioe is IOException) ? ERROR_getFile_IOException : ERROR_getFile_Exception;
                        errorMsg = $"CopyFile.getFile: Caught {ioe.GetType().Name} while closing temporary file. File ID: {fileid}";
                    }
                }

                try
                {
                    if (content != null)
                    {
                        content.Close();
                    }
                }
                catch (Exception ioe)
                {
                    if (fi != null)
                    {
                        fi = null;
                        errorCode = (ioe is IOException) ? ERROR_getFile_IOException : ERROR_getFile_Exception;
                        errorMsg = $"CopyFile.getFile: Caught {ioe.GetType().Name} while closing content stream. File ID: {fileid}";
                    }
                }

                // Whenever the method is about to return null, any content.tmp left behind is
                // deleted. Errors during that delete are ignored so the original error code
                // survives.
                if (fi == null && tempPath != null)
                {
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch (Exception) { }
                }
            }

            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getFile Exit"));
            return fi;

        }

        /// <summary>
        /// Sends the copy complete notification and returns the acknowledgement XML.
        /// </summary>
        /// <returns>The acknowledgement XML string</returns>
        private string sendNotification(SFContext context, MeldaRixApiV1File file, string opid, string filepath, string bp)
        {
            // sendNotification reports a finished copy as a one-file upload notification in XML.
            // It returns the raw reply, which the caller parses as an upload acknowledgement.
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::sendNotification Enter"));

            var metadata = new Dictionary<string, string>();
            metadata.Add("opid", opid);
            metadata.Add("filepath", filepath);

            MeldaRixUploadNotification notification = new MeldaRixUploadNotification();
            notification.UploadID = "";
            notification.UserAgent = "StorageCenter";
            notification.UploadBatchID = "";
            notification.BytesUploaded = file.Size;
            notification.IsLastFile = true;
            notification.IpAddress = "";
            notification.Add(new ItemUpload(file.Name, file.Size, filepath, file.MD5));
            notification.AddMetadata("pid", file.ParentId);
            notification.AddMetadata("zid", file.ZoneId);
            // The invariant culture fixes the format regardless of server locale. "hh" and "tt"
            // give a 12-hour clock with an AM/PM designator.
            notification.AddMetadata("expirationdate", file.ExpirationDate.ToString("MM/dd/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture));
            notification.AddMetadata("notify", "true");
            notification.AddMetadata("details", file.Description);
            notification.AddMetadata("opid", opid);
            notification.AddMetadata("isrequest", "false");
            notification.AddMetadata("isbatch", "true");
            notification.AddMetadata("unzip", "false");
            notification.AddMetadata("overwrite", "false");
            notification.AddMetadata("uploadtool", "StorageCenter");
            notification.AddMetadata("bp", bp);

            String notificationString = notification.ToXmlString();
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, $"Notification sent {notificationString}");
            // The operation id and the destination storage path go in the message metadata as well
            // as in the XML body.
            string ack = SFObject.PostRawSDKMessage(context, "storagecenter", "copycomplete", metadata, "text/xml", notificationString);
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::sendNotification Exit"));
            return ack;
        }

        /// <summary>
        /// sendErrorNotification posts the stored error code and message to the same "copycomplete"
        /// endpoint, as plain text. Exceptions propagate to
        /// SendTerminalErrorNotificationAndComplete, which logs them.
        /// </summary>
        private void sendErrorNotification(SFContext context, string opid, string errorCode, string errMsg)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::sendErrorNotification Enter"));
            var metadata = new Dictionary<string, string>();
            metadata.Add("opid", opid);
            metadata.Add("error", errorCode);
            SFObject.PostRawSDKMessage(context, "storagecenter", "copycomplete", metadata, "text/plain", errMsg);
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::sendErrorNotification Exit"));
        }


        /// <summary>
        /// This newFile overload uploads the local file unchanged. Upload exceptions are logged and
        /// turned into a null result, so callers see a failure without an exception.
        /// </summary>
        private MeldaRixApiV1File newFile(SFContext context, string pid, string localFilePath, string filename, QueueSvcHelpers.SFQItem sfq)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::newFile Enter"));
            FileInfo fi = new FileInfo(localFilePath);
            MeldaRixApiV1File sfFile = null;
            try
            {
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::Start uploading file {0}", filename));
                sfFile = _fileService.Create(context, fi, filename, pid, null, sfq);
            }
            catch (Exception exp)
            {
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("Exception: \n{0} \n{1}", exp.Message, exp.StackTrace));
            }
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::newFile Exit"));
            return sfFile;
        }

        /// <summary>
        /// This overload is used for files read from persistent storage. An ".aenc" or ".s3enc"
        /// file is first decrypted into a temp copy, and that copy is what gets uploaded.
        /// </summary>
        private MeldaRixApiV1File newFile(SFContext context, string pid, string localFilePath, string filename, string filePath, string bucket, QueueSvcHelpers.SFQItem sfq)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::newFile Enter"));
            FileInfo fi = new FileInfo(localFilePath);

            // Set only when a decrypted temp copy was made, so the original stored file is never
            // deleted here.
            bool deleteAfterUpload = false;
            // Cloud Encrypted files
            if (fi.Extension == ".aenc" || fi.Extension == ".s3enc")
            {
                fi = getDecryptedFile(fi, filePath, bucket);
                if (fi == null)
                {
                    Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("CopyFile::Error decrypting file", filename));
                    return null;
                }
                deleteAfterUpload = true;
            }

            MeldaRixApiV1File sfFile = null;
            try
            {
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::Start uploading file {0} path:{1}", filename, fi));
                sfFile = _fileService.Create(context, fi, filename, pid, null, sfq);
            }
            catch (Exception exp)
            {
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("CopyFile.newFile failed: pid:{0} localFilePath:{1} :filename:{2} filePath:{3} bucket{4}", pid, localFilePath, filename, filePath, bucket));
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("Exception: \n{0} \n{1}", exp.Message, exp.StackTrace));

            }
            // Runs after the upload whether it succeeded or threw, so the decrypted plaintext copy
            // is removed in both cases.
            if (deleteAfterUpload && fi.Exists)
            {
                fi.Delete();
            }
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::newFile Exit"));
            return sfFile;
        }

        /// <summary>
        /// getDecryptedFile decrypts a stored file into
        /// files\copy-&lt;guid&gt;\&lt;name&gt;.decrypt and returns its FileInfo. It returns null
        /// after logging if any step throws.
        /// </summary>
        private static FileInfo getDecryptedFile(FileInfo path, string filePath, string bucket)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getDecryptedFile Enter"));
            Stream reader = null;
            FileStream writer = null;
            FileInfo newFile = null;
            string fileLocation = FileCopy.SCConfig.StorageLocation;
            string localPath = Path.Combine(fileLocation, @"files\copy-" + System.Guid.NewGuid().ToString());

            string tempPath = Path.Combine(localPath, path.Name + ".decrypt");
            string fileName = SFPathUtils.GetFileNameFromSFPath(filePath);
            string subFilePath = SFPathUtils.GetSFFilePathWithoutFileName(filePath);
            string key = PathSelector.ConvertSFFilePathToKey(filePath);
            try
            {
                Directory.CreateDirectory(localPath);
                FileMode fm = FileMode.Create;
                var mem = new byte[1048576]; //1 MB
                writer = new FileStream(tempPath, fm);
                int read;
                // A multi-part name is expanded into its part names. Each part is read from the
                // same folder as the given file, with that file's extension, and decrypted with
                // its own key. The parts are appended in the order GetMultiPartFilePaths returns.
                if (SplitFileName.IsMultiPartFilename(fileName))
                {
                    Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::This is a chunked file"));
                    IEnumerable<string> result = SplitFileName.GetMultiPartFilePaths(fileName);
                    foreach (string filepart in result)
                    {

                        // Need this since when created via API, the chunked parts alone does not have the extension.
                        string newKey = PathSelector.ConvertSFFilePathToKey(SFPathUtils.CombineSFPath(subFilePath, filepart));
                        // The part's local cache file name is built from its own storage key. The
                        // encrypted extension is then added to it.
                        string cloudFileName = Path.GetFileName(SFPathUtils.MakeLocalCacheFilenameForKey(bucket, newKey)) + path.Extension;

                        string filepath = Path.Combine(path.DirectoryName, cloudFileName);

                        Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::Chunk path = " + filepath));
                        byte[] encKey = StorageCenter.Libraries.Encryption.CreateEncryptionKey(bucket, PathSelection.SFPathUtils.GetEncrPartFromKey(newKey), filepath);
                        var info = new FileInfo(filepath);
                        reader = info.OpenText().BaseStream;
                        using (Stream decryptobj = StorageCenter.Libraries.Encryption.GetEncryptionObject(reader, filepath, encKey, StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read))
                        {
                            var skippedPrefix = new byte[40];
                            // The first 40 bytes of each part's decrypted stream are read and
                            // thrown away. The single-file branch below does not do this.
                            decryptobj.Read(skippedPrefix, 0, 40);
                            while ((read = decryptobj.Read(mem, 0, mem.Length)) > 0)
                            {
                                writer.Write(mem, 0, read);
                            }
                        }
                    }
                }
                else
                {
                    // The key is derived from the bucket, the encryption part of the file's
                    // storage key and the file's full local path.
                    byte[] encKey = StorageCenter.Libraries.Encryption.CreateEncryptionKey(bucket, PathSelection.SFPathUtils.GetEncrPartFromKey(key), path.FullName);
                    reader = path.OpenText().BaseStream;
                    using (Stream decryptobj = StorageCenter.Libraries.Encryption.GetEncryptionObject(reader, path.FullName, encKey, StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read))
                    {
                        while ((read = decryptobj.Read(mem, 0, mem.Length)) > 0)
                        {
                            writer.Write(mem, 0, read);
                        }
                    }
                }
                // Set only after every read and write finished, so any exception leaves the result
                // null.
                newFile = new FileInfo(tempPath);
            }
            catch (Exception ex)
            {
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("Failed to decrypt file: filePath:{0} bucket:{1}", filePath, bucket));
                Libraries.LogManager.WriteLog(Libraries.LogLevel.Error, Libraries.LogMessageType.Exception, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                if (reader != null)
                {
                    reader.Close();
                }
            }
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::getDecryptedFile Exit"));
            return newFile;
        }


        #endregion
        /// <summary>
        /// updateRetryCountAndError stores the previous count plus one in the item blob, along with
        /// the error code as a string and the message. It then sends the update to the queue.
        /// Example: a stored 3 becomes 4, and the next run gives up on the item.
        /// </summary>
        private void updateRetryCountAndError(QueueSvcHelpers.SFQItem sfqitem, int existingRetrycount, int errorCode, string errorMsg)
        {
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::updateRetryCount Enter"));
            try
            {
                int updateRetryCount = existingRetrycount + 1;
                // A null item makes no request at all. Exceptions from the blob update or the
                // queue request are logged at debug level and swallowed.
                if (sfqitem != null)
                {
                    sfqitem.AddToItemBlob("retrycount", updateRetryCount.ToString());

                    //Update error code and message as well in this case
                    sfqitem.ErrorCode = errorCode.ToString();
                    sfqitem.ErrorMsg = errorMsg;

                    QueueSvcHelpers.sendQSvcRequest("updateQItem", "17CC9C70-0486-4D5E-BD25-42C6F8074482", sfqitem, null, null, 0);
                }

            }
            catch (Exception ex)
            {
                Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile:: Ignore exception while updating retrycount.Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }
            Libraries.LogManager.WriteLog1(Libraries.LogLevel.Debug, Libraries.LogMessageType.Information, string.Format("CopyFile::updateRetryCount Exit"));

        }
    }
}
