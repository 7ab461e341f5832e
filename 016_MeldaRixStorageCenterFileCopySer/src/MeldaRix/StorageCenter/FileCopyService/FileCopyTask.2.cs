/*
 * Drains a remote file-copy queue: each run fetches a batch of queue items and processes them in
 * parallel. For each item it locks the item, downloads the referenced file into a temporary
 * folder, moves it into the persistent cache and reports the copy back with an XML notification.
 * Execute drives the batch and ProcessItem handles one item; GetFile does the download and save
 * through FileSaver with an optional encryption key, and SendNotification and
 * SendErrorNotification post the outcome to the same copycomplete endpoint. Failures go onto the
 * queue item through UpdateRetryCountAndError, whose retrycount in the item blob makes later runs
 * back off and finally give up. Every sendQSvcRequest call here targets the one queue id in
 * QueueIdFileCopy.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using StorageCenter.Libraries;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

namespace MeldaRix.StorageCenter.FileCopyService
{
    public class FileCopyTask(
        ILogger<FileCopyTask> logger,
        IOptionsSnapshot<FileCopyTaskOptions> options,
        IWritableOptions<FileCopyTaskState> state,
        IOptionsSnapshot<StorageCenterOptions> scOptions,
        FileSaver fileSaver,
        FileService fileService
        )
        : IServiceTask
    {
        /// <summary>
        /// Queue id passed to every getQItems, getQItem, updateQItem and deleteQItem request in
        /// this class.
        /// </summary>
        private const string QueueIdFileCopy = "17CC9C70-0486-4D5E-BD25-42C6F8074482";
        /// <summary>
        /// Retry limit: ProcessItem gives up only when the stored retrycount exceeds this, so with
        /// 3 an item is attempted with counts 0 through 3 and abandoned at 4.
        /// </summary>
        private const int MaxRetryAttempts = 3;

        private readonly ILogger<FileCopyTask> _logger = logger;
        private readonly IWritableOptions<FileCopyTaskState> _state = state;
        private readonly FileSaver _fileSaver = fileSaver;
        private readonly FileService _fileService = fileService;
        /// <summary>
        /// Both option snapshots are read once here, so settings stay fixed for the life of this
        /// task instance.
        /// </summary>
        private readonly StorageCenterOptions _scOptions = scOptions.Value;
        private readonly FileCopyTaskOptions _options = options.Value;
        /// <summary>
        /// Runs one polling pass: fetches up to BatchSize items and hands each to ProcessItem on
        /// worker threads, returning a completed task in every branch since all work is
        /// synchronous.
        /// </summary>
        public Task Execute(CancellationToken ct)
        {
            //To update the status if the service is able to reach meldaRix
            OnPremise.IsMeldaRixReachable();

            // Records the start of this pass in the writable state in local time, before the queue
            // is contacted, so it is updated even when the queue call fails.
            _state.TryUpdate(x => x.LastRunTime = DateTime.Now);
            
            string error;
            // The raw response is parsed by GetValuesFromJSON; a null result, from an error or
            // from a value that is not a List<SFQItem>, falls through to the else branch that logs
            // the error text.
            List<SFQItem>? items = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getQItems", QueueIdFileCopy, null, null, null, _options.BatchSize), "getQItems", null, out error) as List<SFQItem>;
            if (items != null)
            {
                _logger.LogInformation($"Items received from queue: {items.Count}");

                if (items.Count == 0)
                    return Task.CompletedTask;                

                // Wraps each queue item with its removal flag cleared, giving ProcessItem a
                // LocalQItem to flag as done.
                List<LocalQItem> sfqsToProcess = items.Select(x => new LocalQItem(x, false)).ToList();

                int thread_max_count = _options.MaxQueueProcessingThreads;
                // Normalises the parallelism: 8 stays 8 and -1 stays unlimited, while 0 or
                // anything below -1, such as -5, becomes 4. A positive value is required by
                // ParallelOptions unless it is -1.
                if (thread_max_count < -1 || thread_max_count == 0) // 0 is also not accepted. -1 returns all (i.e. max) via the DLL.
                    thread_max_count = 4;
                // Parallel.ForEach blocks until every item has been processed, so Execute returns
                // only after the whole batch is done.
                Parallel.ForEach(sfqsToProcess, new ParallelOptions() { MaxDegreeOfParallelism = thread_max_count }, ProcessItem);

                sfqsToProcess.RemoveAll(x => x.toBeRemoved);

                return Task.CompletedTask;
            }
            else
            {
                _logger.LogInformation("Queue returned no items with error: " + error);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Represents a QItem with a toBeRemoved flag that can be set on the item while processing the item.
        /// </summary>
        public struct LocalQItem(SFQItem i, bool v)
        {
            public SFQItem? item = i;
            public bool toBeRemoved = v;
        }
        /// <summary>
        /// Handles one queue item end to end. It locks and re-reads the item, checks the retry
        /// state, copies the file for direction "down" and sends the acknowledgement. On success it
        /// deletes the item from the queue; if the lock was never held it sends an unlock instead.
        /// Error paths store an error on the item and return early, leaving it queued for a later
        /// run.
        /// </summary>
        private void ProcessItem(LocalQItem sfq)
        {
            string myServerID = _scOptions.StorageCenterId;
            string sc_location = _scOptions.StorageLocation;
            
            string error; // the QueueSvcHelpers.sendQSvcRequest returns @"" to represent "no error string", because a null return already indicates error.
            string errorMsg = string.Empty;
            SFQItem? qitem = null;
            // Starts optimistic and is cleared by any failed locking step; after the try block it
            // decides between delete and unlock, and in the outer catch whether an error may be
            // written back.
            bool lockedQItem = true;

            _logger.LogDebug("Processing item ID: " + sfq.item.QItemID);
            try
            {
                string lockedItem = QueueSvcHelpers.sendQSvcRequest(
                    "updateQItem",
                    QueueIdFileCopy,
                    sfq.item
                ); // this is a best-effort single locking attempt. only the winning thread for a given item proceeds to the next action.
                // A null or empty reply to updateQItem means this instance did not get the lock.
                if(string.IsNullOrEmpty(lockedItem))
                {
                    lockedQItem = false;
                }

                if (lockedQItem)
                {

                    try
                    {
                        // Re-reads the item after locking so the lock owner and retry timestamp
                        // reflect the queue's current record, not the copy fetched in the batch.
                        qitem = QueueSvcHelpers.GetValuesFromJSON(
                                QueueSvcHelpers.sendQSvcRequest(
                                    "getQItem",
                                    QueueIdFileCopy,
                                    sfq.item
                                    ), "getQItem", null, out error) as SFQItem;
                        if (qitem != null)
                        {
                            // The lock counts as held only when the item's LockServerID matches
                            // this storage center's id, ignoring case, and the current UTC tick
                            // count has not passed RetryTimeStamp, which is parsed as ticks. A
                            // non-numeric timestamp makes long.Parse throw, and the catch below
                            // treats that as not locked.
                            if (String.Compare(myServerID, qitem.LockServerID, true) != 0 ||
                                long.Parse(DateTime.Now.ToUniversalTime().Ticks.ToString()) > long.Parse(qitem.RetryTimeStamp))
                                lockedQItem = false;
                        }
                        else
                            lockedQItem = false;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Exception thrown while locking QItem before deleting: " + sfq.item.QItemID);
                        lockedQItem = false;
                    }
                }

                if (lockedQItem)
                {
                    int errorCode = 0;
                    string errorMessage = string.Empty;
                    _logger.LogDebug($"Task {Task.CurrentId} - Item Blob {string.Join("|", qitem.ItemBlob)}");
                    string subdomain = qitem.GetFromItemBlob("subdomain");
                    string zoneId = qitem.GetFromItemBlob("zoneid");
                    string opId = qitem.GetFromItemBlob("opid");
                    string bucket = qitem.GetFromItemBlob("bp");
                    string direction = qitem.GetFromItemBlob("direction");
                    string fileid = qitem.GetFromItemBlob("fileid");
                    string accountid = qitem.GetFromItemBlob("accountid");
                    string parentid = qitem.GetFromItemBlob("pid");
                    string filepath = qitem.GetFromItemBlob("filepath"); // only for direction = down.
                    string filename = qitem.GetFromItemBlob("filename");
                    string destFilename = qitem.GetFromItemBlob("destinationfilename"); // only for direction = down.

                    // A missing retrycount means a first attempt (0); a non-numeric value makes
                    // int.Parse throw into the outer catch.
                    int retryCount = qitem.GetFromItemBlob("retrycount") == null ?
                        0
                        : int.Parse(qitem.GetFromItemBlob("retrycount"));

                    string secret = OnPremise.GetZoneSecret();
                    SFContext context;

                    // Falls back to the raw bp value when no portion qualifies, for example when
                    // bp is "s3" alone.
                    string newBucket = bucket;

                    // Picks the last non-empty portion that is not "s3": "\s3\archive" splits into
                    // "", "s3" and "archive", giving "archive", and "a\b" gives "b".
                    string[] bucketPortions = bucket.Split('\\');
                    for (int i = 0; i < bucketPortions.Length; i++)
                    {
                        string bucketPortion = bucketPortions[i];
                        // Using the last bucket portion that does not contain s3
                        if (bucketPortion != "" && bucketPortion != "s3")
                        {
                            newBucket = bucketPortion;
                        }
                    }

                    // THIS APPLICATION MUST WRITE IN TO THE ITEMBLOB OR ERRORMSG
                    // WHETHER A FILE WAS SUCCESSFULLY COPIED OR FAILED COPYING!!!

                    context = GetSFContext(subdomain, zoneId, secret, opId);

                    if (retryCount != 0)
                    {
                        // for failures:
                        // remove the Q item and inform SF that the file transfer has failed (yes, isFailed = true)
                        if (retryCount > MaxRetryAttempts)
                        {
                            _logger.LogDebug("Failed to copy. Giving up.");

                            SendErrorNotification(context, opId, qitem.ErrorCode, qitem.ErrorMsg);

                            // remove QItem
                            _logger.LogDebug("Trying to remove QItem ID " + qitem.QItemID);
                            QueueSvcHelpers.sendQSvcRequest(
                                    "deleteQItem",
                                    QueueIdFileCopy,
                                    qitem
                                    );
                            sfq.toBeRemoved = true;
                            return;
                        }
                        // back off for a while
                        else if (retryCount < 0)
                        {
                            retryCount = 0;
                        }
                        else
                        {
                            // Exponential backoff in seconds: 10 * 2^retryCount gives 20 s for 1,
                            // 40 s for 2 and 80 s for 3. Thread.Sleep blocks this worker thread,
                            // which takes up one parallel slot for that time.
                            int retryDelay = 10 * (int)Math.Pow(2, retryCount);
                            Thread.Sleep(retryDelay * 1000);
                        }
                    }

                    // process the files.
                    if (direction == "down")
                    {
                        _logger.LogDebug("Direction = down. Cloud or Private to Private copy");

                        // Access File Service

                        MeldaRixApiV1File? file = null;
                        try
                        {
                            // Fetches the file record, including deleted files, so the download
                            // and the notification can use its id, name, size, MD5, description
                            // and expiration date.
                            file = GetFileEx(context, fileid, true);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error getting file from V1");
                            // Maps the exception type to a code for the queue item: SDKException
                            // 28, IOException 21, OutOfMemoryException 22, anything else 20.
                            errorCode = ex switch
                            {
                                SDKException => 28,
                                IOException => 21,
                                OutOfMemoryException => 22,
                                _ => 20
                            };
                            errorMessage = "CopyFile.getFileEx: Caught " + ex.GetType().Name + " while retrieving file info for FileID " + fileid;
                        }

                        if (file == null)
                        {
                            _logger.LogError("Could not retrieve file info. File ID: " + fileid);
                            // Keeps the more specific code from the catch above; 29 covers the
                            // case where the service returned no record without throwing.
                            if (errorCode == 0)
                            {
                                errorCode = 29;
                                errorMessage = "CopyFile.getFileEx: Could not retrieve file info. File ID: " + fileid;
                            }
                            // Records the failure and returns without deleting, so the item stays
                            // queued and the next run backs off or gives up from the increased
                            // retrycount.
                            UpdateRetryCountAndError(qitem, retryCount, errorCode, errorMessage);
                            sfq.toBeRemoved = true;
                            return;
                        }

                        bool encDisabled = OnPremise.IsEncrDisabled();
                        string? metadataPartitionKey = null;

                        // A destination path in the blob is reused and its file name becomes the
                        // metadata partition key; otherwise a random key of "fi" plus the GUID
                        // text minus its first two characters (36 characters in all) is created,
                        // and PathSelector builds a new path for the account from it.
                        string destFilePath = qitem.GetFromItemBlob("destfilepath");
                        if (String.IsNullOrWhiteSpace(destFilePath))
                        {
                            metadataPartitionKey = "fi" + Guid.NewGuid().ToString().Substring(2);
                            destFilePath = PathSelector.Instance.MakeFilePath(accountid, metadataPartitionKey); // generate a new random file path
                        }
                        else
                        {
                            metadataPartitionKey = SFPathUtils.GetFileNameFromSFPath(destFilePath);
                        }

                        // get the storage location for this server
                        string path = sc_location;
                        // determine the folder for this transfer
                        string localpath = Path.Combine(path, "files\\copy-" + Guid.NewGuid().ToString());

                       
                        errorCode = 0;
                        errorMessage = string.Empty;
                        //Create the path and Get the file from Storage Center
                        FileInfo? downloadedFile = GetFile(context, file.Id, localpath, newBucket,
                            PathSelector.ConvertSFFilePathToKey(destFilePath), qitem, out errorCode, out errorMessage, true);
                        if (downloadedFile == null)
                        {
                            _logger.LogError("Could not download file. File ID " + file.Id);
                            // Deletes a partial download before recording the error; 69 is used
                            // only when GetFile left no code of its own.
                            if (File.Exists(Path.Combine(localpath, file.Id)))
                            {
                                File.Delete(Path.Combine(localpath, file.Id));
                            }
                            if (errorCode == 0)
                            {
                                errorCode = 69;
                                errorMessage = "Could not get the file. Direction = down. File ID: " + fileid;
                            }
                            UpdateRetryCountAndError(qitem, retryCount, errorCode, errorMessage);
                            sfq.toBeRemoved = true;
                            return;
                        }

                        
                        // The cache file name is built from the bucket and the destination path,
                        // matching the key used when saving; when encryption is on, the
                        // encrypted-file extension is appended below.
                        string persistentCacheFilePath = Path.Combine(path, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(newBucket, destFilePath));

                        if (!encDisabled)
                        {                            
                            persistentCacheFilePath += Encryption.GetEncryptedFileExtensionToUse();
                        }

                        string? persistentCacheFolderPath = Path.GetDirectoryName(persistentCacheFilePath);
                        if (!Directory.Exists(persistentCacheFolderPath))
                        {
                            Directory.CreateDirectory(persistentCacheFolderPath);
                        }
                        // Copies the temporary file into the persistent cache, overwriting any
                        // existing file, and then deletes the temporary copy.
                        downloadedFile.CopyTo(persistentCacheFilePath, true);
                        downloadedFile.Delete();

                        // Rewrites zone, parent and, when given, a trimmed destination name on the
                        // fetched record before SendNotification, so the notification describes
                        // the copy's destination rather than the source file.
                        file.ZoneId = zoneId;
                        file.ParentId = parentid;
                        if (!string.IsNullOrWhiteSpace(destFilename))
                        {
                            file.Name = destFilename.Trim();
                        }

                        string authResponse = SendNotification(context, file, opId, destFilePath, newBucket);

                        MeldaRixUploadAcknowledgement? ack = null;

                        // The acknowledgement is parsed from the XML reply; an upload queue entry
                        // is made only when it lists saved files and saved items and the first
                        // item is an ItemUpload.
                        ack = MeldaRixUploadAcknowledgement.FromXmlString(authResponse);

                        if (ack != null &&
                            ack.SavedFiles != null &&
                            ack.SavedFiles.Length > 0)
                        {
                            if (ack.SavedItems != null &&
                                    ack.SavedItems.Items.Length > 0)
                            {
                                try
                                {
                                    var itemUpload = ack.SavedItems.Items[0] as ItemUpload;
                                    if (itemUpload != null)
                                    {
                                        string timeInTicks = DateTime.Now.ToUniversalTime().Ticks.ToString();

                                        // The new upload entry is keyed by the metadata partition
                                        // key, timestamped with current UTC ticks, and carries the
                                        // bucket and the context's subdomain in its blob.
                                        var uploadSFQItem = new SFQItem(metadataPartitionKey, "upload", timeInTicks, "None", "None", string.Empty, string.Empty, "0", string.Empty, "None", "1"); //itemPriority
                                        uploadSFQItem.AddToItemBlob("filename", itemUpload.Filename);
                                        uploadSFQItem.AddToItemBlob("fileid", itemUpload.FileID);
                                        uploadSFQItem.AddToItemBlob("filepath", itemUpload.FilePath);
                                        uploadSFQItem.AddToItemBlob("bucket", newBucket);
                                        uploadSFQItem.AddToItemBlob("meldarixhost", context.Subdomain);

                                        QueueSvcHelpers.AddItemToUploadQueues(uploadSFQItem);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failing to queue the upload is only logged; the copy still
                                    // counts as done and the item is deleted below.
                                    _logger.LogError(ex, $"Not populating upload queue. OpId:{opId} fileId:{fileid} fileName:{filename}");
                                }
                            }
                            else
                            {
                                _logger.LogError($"Error in acknowledgement - Empty SavedItems.  Not populating upload queue. OpId:{opId} fileId:{fileid} fileName:{filename}\r\n" +
                                                $"MeldaRix returned the following acknowledgement. This was unexpected.\r\n{authResponse}");
                            }
                        }
                        else
                        {
                            _logger.LogError($"Null acknowledgement or Empty SavedFiles. Not populating upload queue. OpId:{opId} fileId:{fileid} fileName:{filename}\r\n" +
                                                $"MeldaRix returned the following acknowledgement. This was unexpected.\r\n{authResponse}");
                        }
                    }
                    else
                    {
                        // Any direction other than "down" is stored as error 20 and retried until
                        // the retry limit sends an error notification and deletes it.
                        _logger.LogError($"Direction '{direction}' is not supported. AsyncOperation ID: {opId}.");
                        UpdateRetryCountAndError(qitem, retryCount, 20, $"CopyFile: Direction '{direction}' is not supported. AsyncOperation ID: {opId}.");
                        sfq.toBeRemoved = true;
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Item processing failed.");
                // Writes the error back only if this instance held the lock and had re-read the
                // item; TryParse leaves the count at 0 when retrycount is missing or not a number.
                if (lockedQItem && qitem != null)
                {
                    int.TryParse(qitem.GetFromItemBlob("retrycount"), out int failedRetryCount);
                    UpdateRetryCountAndError(qitem, failedRetryCount, 20, "CopyFile: Caught " + ex.GetType().Name + " while processing QItem " + qitem.QItemID);
                }
                sfq.toBeRemoved = true;
                return;
            }

            // remove the item from this q, 
            // the item was successfully transferred and acknowlegement was sent successfully.     
            if (lockedQItem)
            {
                _logger.LogDebug("Trying to remove QItem ID " + qitem.QItemID);
                QueueSvcHelpers.sendQSvcRequest(
                    "deleteQItem",
                    QueueIdFileCopy,
                    qitem
                );
            }
            else
            {
                // Unlocks the re-read item when there is one, else the batch copy.
                string lockedItem = QueueSvcHelpers.sendQSvcRequest(
                    "updateQItem",
                    QueueIdFileCopy,
                    qitem != null ? qitem : sfq.item,
                    null,
                    "unlock"
                );
                if(string.IsNullOrEmpty(lockedItem))
                {
                    lockedQItem = false;
                }
            }
            sfq.toBeRemoved = true;
        }

        /// <summary>
        /// Builds the request context from a zone holding only the id and secret; the secret may be
        /// null.
        /// </summary>
        private SFContext GetSFContext(string subdomain, string zoneId, string? secret,string opId)
        {
            var zone = new Zone()
            {
                Id = zoneId,
                Secret = secret
            };
            var context = new SFContext(subdomain, zone,opId);
            return context;
        }

        /// <summary>
        /// Returns null without calling the file service when the context or file id is null;
        /// exceptions from GetById reach the caller.
        /// </summary>
        private MeldaRixApiV1File? GetFileEx(SFContext context, string fileid, bool includeDeleted = false)
        {
            MeldaRixApiV1File? file = null;

            if (context != null && fileid != null)
            {
                file = _fileService.GetById(context, fileid, includeDeleted);
            }

            return file;
        }

        /// <summary>
        /// Downloads one file into localpath, named by the file id, and returns its FileInfo, or
        /// null with errorCode and errorMsg set. Each step sets its own code and rethrows. The
        /// outer catch keeps that code and assigns 61 for an IOException or 60 for anything else
        /// only when no code was set. The finally block closes both streams on every path.
        /// </summary>
        private FileInfo? GetFile(SFContext context, string fileid, string localpath, string bucket, string fileKey, SFQItem sfq, out int errorCode, out string errorMsg, bool includeDeleted = false)
        {
            MeldaRixApiV1File? file = null;
            // FileMode.Create overwrites a file already at the target path.
            FileMode writeMode = FileMode.Create;
            FileInfo? downloadedFile = null;
            Stream? downloadStream = null;
            FileStream? writeStream = null;

            errorCode = 0; // no error
            errorMsg = string.Empty;

            try
            {
                if (context != null && fileid != null)
                {
                    try
                    {
                        file = _fileService.GetById(context, fileid, includeDeleted);
                    }
                    catch (Exception ex)
                    {
                        // Lookup failures map to SDKException 38, IOException 31,
                        // OutOfMemoryException 32, otherwise 30, and are then rethrown.
                        errorCode =  ex switch
                        {
                            SDKException => 38,
                            IOException => 31,
                            OutOfMemoryException => 32,
                            _ => 30
                        };
                        errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while retrieving file info for FileID " + fileid;
                        throw;
                    }
                }

                if (file == null)
                {
                    errorCode = 39;
                    errorMsg = "CopyFile.getFile: Could not retrieve file info. File ID: " + fileid;
                    return null;
                }

                // create encryption key for the file.
                byte[]? encryptionKey = null;
                // Starts as true so that a throw before IsEncrDisabled is read does not report 49;
                // such errors get the generic 60 or 61 instead.
                bool encDisabled = true;
                try
                {
                    // The encryption part is taken from the destination key; the key is created
                    // only when encryption is enabled and stays null otherwise.
                    string encryptionKeyString = SFPathUtils.GetEncrPartFromKey(fileKey);
                    encDisabled = OnPremise.IsEncrDisabled();
                    if (!encDisabled)
                    {
                        encryptionKey = Encryption.CreateEncryptionKey(bucket, encryptionKeyString, string.Empty); // bucket name is needed here, since multiple buckets could contain identical fileKeys.
                    }
                }
                catch (Exception ex)
                {
                    if (!encDisabled && encryptionKey == null)
                    {
                        errorCode = 49;
                        errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while retrieving encryption key. File ID: " + fileid;
                    }
                    throw;
                }

                // create the destination folder
                try
                {
                    Directory.CreateDirectory(localpath);
                }
                catch (Exception ex)
                {
                    errorCode = 57;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while creating temporary folder.";
                    throw;
                }

                // Download the file
                _logger.LogDebug("CopyFile::Downloading file " + file.Name + ", " + file.Id);

                // GetContentStream sets errorCode and errorMsg itself, so a null stream returns
                // null with the service's code.
                downloadStream = _fileService.GetContentStream(context, file, out errorCode, out errorMsg);
                if (downloadStream == null)
                {
                    return null;
                }

                try
                {
                    writeStream = new FileStream(System.IO.Path.Combine(localpath, file.Id), writeMode);
                }
                catch (Exception ex)
                {
                    errorCode = 55;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while trying to create FileStream. File ID: " + fileid;
                    throw;
                }

                // FileSaver writes the content stream to disk, encrypting with the key unless
                // encryption is disabled; a non-zero ErrorCode in its response is passed on and
                // the method returns null.
                var saveResponse = _fileSaver.SaveToDisk(writeStream, downloadStream, encryptionKey, encDisabled, sfq, fileid);

                if (saveResponse.ErrorCode != 0)
                {
                    errorCode = saveResponse.ErrorCode;
                    errorMsg = saveResponse.ErrorMessage;
                    return null;
                }

                // Created only after a successful save, so every earlier return or exception
                // leaves the result null.
                downloadedFile = new FileInfo(System.IO.Path.Combine(localpath, file.Id));
            }
            catch (Exception ex)
            {
                if (errorCode == 0)
                {
                    errorCode = ex is IOException ? 61 : 60;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + ". File ID: " + fileid;
                }
                _logger.LogError(ex, $"GetFile failed. FilIid: {fileid}, localPath: {localpath}, bucket: {bucket}, fileKey: {fileKey}, includeDeleted: {includeDeleted}");
            }
            finally
            {
                if (writeStream != null)
                {
                    writeStream.Close();
                }
                if (downloadStream != null)
                {
                    downloadStream.Close();
                }
            }

            return downloadedFile;
        }

        /// <summary>
        /// Builds the copy-complete notification: one ItemUpload with name, size, destination path
        /// and MD5, plus metadata for parent, zone, expiration, description, operation and bucket.
        /// It posts the XML to the storagecenter copycomplete endpoint with opid and filepath as
        /// parameters and returns the raw reply for the caller to parse.
        /// </summary>
        private string SendNotification(SFContext context, MeldaRixApiV1File file, string opid, string filepath, string bp)
        {
            Dictionary<string, string> parameters = new()
            {
                { "opid", opid },
                { "filepath", filepath }
            };

            MeldaRixUploadNotification notification = new()
            {
                UploadID = "",
                UserAgent = "StorageCenter",
                UploadBatchID = "",
                BytesUploaded = file.Size,
                IsLastFile = true,
                IpAddress = ""
            };

            notification.Add(new ItemUpload(
                    file.Name,
                    file.Size,
                    filepath,
                    file.MD5
                ));

            notification.AddMetadata("pid", file.ParentId);
            notification.AddMetadata("zid", file.ZoneId);
            // Formats the expiration with the invariant culture as MM/dd/yyyy and a 12-hour clock
            // with an AM/PM marker, so the text does not depend on the server's locale.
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

            var encryptedNote = notification.ToXmlString();
            _logger.LogDebug("Notification sent " + encryptedNote);
            // Sent acknowledgement to meldarix.
            return RestApiV1Client.API.RestApiV1Client.PostRawSDKMessage(context, "storagecenter", "copycomplete", parameters, "text/xml", encryptedNote);
        }

        /// <summary>
        /// Reports a final failure to the same copycomplete endpoint, with the stored error code as
        /// the error parameter and the message as plain text; the reply is not checked.
        /// </summary>
        private static void SendErrorNotification(SFContext context, string opid, string errorCode, string errMsg)
        {
            Dictionary<string, string> parameters = new()
            {
                { "opid", opid },
                { "error", errorCode }
            };

            RestApiV1Client.API.RestApiV1Client.PostRawSDKMessage(context, "storagecenter", "copycomplete", parameters, "text/plain", errMsg);
        }

        /// <summary>
        /// Increments the count, so a first failure at 0 stores "1", and writes it with the code
        /// and message into the item before sending updateQItem. A null item is skipped, and any
        /// exception is only logged at debug level so error handling never throws into ProcessItem.
        /// </summary>
        private void UpdateRetryCountAndError(SFQItem? sfqitem, int existingRetrycount, int errorCode, string errorMsg)
        {
            try
            {
                int newRetrycount = existingRetrycount + 1;
                if (sfqitem != null)
                {
                    sfqitem.AddToItemBlob("retrycount", newRetrycount.ToString());
                    sfqitem.ErrorCode = errorCode.ToString();
                    sfqitem.ErrorMsg = errorMsg;
                    QueueSvcHelpers.sendQSvcRequest("updateQItem", QueueIdFileCopy, sfqitem);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ignore exception while updating retrycount.");
            }
        }
    }
}
