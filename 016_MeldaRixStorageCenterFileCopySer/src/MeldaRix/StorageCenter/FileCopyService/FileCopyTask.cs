/*
 * Pulls a batch of items from a queue service, copies the file each item names from the platform
 * into local storage, and reports the completion back. Execute checks the storage location,
 * records the run time, fetches up to BatchSize items and hands them to ProcessItem in parallel.
 * ProcessItem locks each item and reads it again to confirm this storage center holds the lock. It
 * then downloads the file through GetFile to a temporary path, copies it to its destination, posts
 * a copy-complete notification and queues an upload item from the acknowledgement. Each failure
 * adds one to the item's retry count through UpdateRetryCountAndError. A count above three makes a
 * later run report the stored error and delete the item.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using StorageCenter.Libraries;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Globalization;

namespace MeldaRix.StorageCenter.FileCopyService
{
    /// <summary>
    /// Runs as a service task. Each Execute call handles one whole batch on the calling thread and
    /// its parallel workers, then returns an already completed task.
    /// </summary>
    public class FileCopyTask : IServiceTask
    {
        /// <summary>
        /// Identifies the queue in every sendQSvcRequest call made here: fetch, lock, read, unlock,
        /// delete and retry updates.
        /// </summary>
        internal const string QueueServiceId = "17CC9C70-0486-4D5E-BD25-42C6F8074482";

        private readonly ILogger<FileCopyTask> _logger;
        /// <summary>
        /// Persisted task state; Execute only ever writes LastRunTime into it.
        /// </summary>
        private readonly IWritableOptions<FileCopyTaskState> _state;
        private readonly FileSaver _fileSaver;
        private readonly FileService _fileService;
        private readonly StorageCenterOptions _scOptions;
        private readonly FileCopyTaskOptions _options;
        /// <summary>
        /// Sends an altered item back to the queue. Only UpdateRetryCountAndError goes through this
        /// delegate; the lock, unlock and delete requests in ProcessItem call sendQSvcRequest
        /// directly.
        /// </summary>
        private readonly Func<SFQItem, string> _updateQueueItem;

        /// <summary>
        /// Pairs a fetched queue item with a removal flag, which Execute sets to false when it
        /// builds the list.
        /// </summary>
        public struct LocalQItem
        {
            public SFQItem item;
            public bool toBeRemoved;

            public LocalQItem(SFQItem i, bool v)
            {
                this.item = i;
                this.toBeRemoved = v;
            }
        }

        public FileCopyTask(ILogger<FileCopyTask> logger,
                            IOptionsSnapshot<FileCopyTaskOptions> options,
                            IWritableOptions<FileCopyTaskState> state,
                            IOptionsSnapshot<StorageCenter.Common.Configuration.StorageCenterOptions> scOptions,
                            FileSaver fileSaver,
                            FileService fileService)
        {
            _logger = logger;
            _state = state;
            _fileSaver = fileSaver;
            _fileService = fileService;
            _options = options.Value;
            _scOptions = scOptions.Value;

            // The default delegate posts the item with updateQItem and no extra arguments, passing
            // a count of 0.
            _updateQueueItem = (itemToAlter) => sendQSvcRequest("updateQItem", QueueServiceId, itemToAlter, null, null, 0);
        }

        /// <summary>
        /// Wires everything the same way as the public constructor, then replaces the queue-update
        /// delegate. Retry-state writes can be redirected this way without changing any other queue
        /// call.
        /// </summary>
        internal FileCopyTask(ILogger<FileCopyTask> logger,
                                      IOptionsSnapshot<FileCopyTaskOptions> options,
                                      IWritableOptions<FileCopyTaskState> state,
                                      IOptionsSnapshot<StorageCenter.Common.Configuration.StorageCenterOptions> scOptions,
                                      FileSaver fileSaver,
                                      FileService fileService,
                                      Func<SFQItem, string> updateQueueItem)
                    : this(logger, options, state, scOptions, fileSaver, fileService)
        {
            _updateQueueItem = updateQueueItem;
        }

        public Task Execute(CancellationToken ct)
        {
            // Runs before any queue request. An unsafe storage location therefore throws out of
            // Execute before any item is fetched or locked.
            EnsureStorageLocationSafeForWrite();
            OnPremise.IsMeldaRixReachable();

            // Recorded before the fetch, so it is updated even when the queue returns nothing or
            // fails.
            _state.TryUpdate(x => x.LastRunTime = DateTime.Now);


            // Requests at most BatchSize items. The count is the last argument, which every
            // single-item request in this class passes as 0.
            var responseString = sendQSvcRequest("getQItems", QueueServiceId, null, null, null, _options.BatchSize);



            string outMessage = string.Empty;
            // A null result means the response could not be turned into an item list. outMessage
            // is not read afterwards.
            var getReturnObj = GetValuesFromJSON(responseString, "getQItems", null, out outMessage) as List<SFQItem>;



            if (getReturnObj != null)
            {
                _logger.LogInformation($"Items received from queue: {getReturnObj.Count}");

                if (getReturnObj.Count == 0)
                    return Task.CompletedTask;



                var ThreadQItemList = getReturnObj.Select(x => new LocalQItem(x, false)).ToList();

                //If option is -1, run as fast as possible, otherwise if below -1 or equal to 0 use default of 4
                int maxThreads = _options.MaxQueueProcessingThreads;
                // Example: 8 stays 8, and -1 passes through to ParallelOptions, where it means no
                // limit. Values such as 0 or -5 become 4.
                if (maxThreads < -1 || maxThreads == 0)
                    maxThreads = 4;

                // Blocks until ProcessItem has returned for every item, including any retry
                // back-off sleeps.
                Parallel.ForEach(
                    ThreadQItemList,
                    new ParallelOptions { MaxDegreeOfParallelism = maxThreads },
                    ProcessItem
                    );


                //Remove Items From Collection
                ThreadQItemList.RemoveAll(x => x.toBeRemoved);
            }
            else
            {
                _logger.LogInformation("Queue returned no items; server error details omitted.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs a critical entry and rethrows, so an access denial reaches Execute's caller. Other
        /// exception types from the policy check propagate without that log.
        /// </summary>
        private void EnsureStorageLocationSafeForWrite()
        {
            try
            {
                StorageLocationSecurityPolicy.EnsureValidForWrite(_scOptions.StorageLocation);
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogCritical(ex, "Storage Location is unsafe; file-copy processing is blocked.");
                throw;
            }
        }

        /// <summary>
        /// Handles one item end to end. result records whether this server verified its lock, and
        /// the final block uses it to choose between deleting and unlocking the item. Early returns
        /// after a verified lock skip both, leaving the item locked with its retry state updated.
        /// </summary>
        private void ProcessItem(LocalQItem sfq)
        {
            string storageCenterId = _scOptions.StorageCenterId;
            string storageLocation = _scOptions.StorageLocation;
            string outMessage = string.Empty;

            SFQItem _sfq = null;
            bool result = true;

            _logger.LogDebug("Processing item ID: " + sfq.item.QItemID);

            try {

                // This first updateQItem is the lock request. An empty response means the lock was
                // not granted, and result becomes false.
                var SFQItemJson = sendQSvcRequest("updateQItem", QueueServiceId, sfq.item, null, null, 0);

                if (string.IsNullOrEmpty(SFQItemJson))
                {
                    result = false;
                }


                if (result)
                {
                    //Verify Item's selected
                    try
                    {
                        // Reads the item from the queue again, so the lock owner and expiry
                        // checked below are the server's values and not those of the fetched copy.
                        _sfq = GetValuesFromJSON(sendQSvcRequest("getQItem", QueueServiceId, sfq.item, null, null, 0), "getQItem", null, out outMessage) as SFQItem;

                        // The lock counts only if LockServerID matches this storage center,
                        // ignoring case, and the current UTC tick count has not passed
                        // RetryTimeStamp. A missing or non-numeric timestamp makes long.Parse
                        // throw, which lands in the catch below.
                        if (_sfq != null &&
                            (string.Compare(storageCenterId, _sfq.LockServerID, true) == 0 &&
                            long.Parse(DateTime.Now.ToUniversalTime().Ticks.ToString()) <= long.Parse(_sfq.RetryTimeStamp))
                           )
                        { }
                        else
                        { result = false; }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            "Exception thrown while locking QItem before deleting: {QItemId}, {Error} {StackTrace}",
                            sfq.item.QItemID,
                            FileCopyRequestPolicy.GetSafeError(ex),
                            ex.StackTrace);
                        // A failed verification leaves result false, so the item is only unlocked
                        // at the end and not processed.
                        result = false;
                    }
                    //Important! At this point, the Queue Item can't be locked by anyone else!
                }

                if (result)
                {
                        int retryCount = 0;

                    //Local Variables to Keep Track of Logging errors and fallback errors
                    int fallbackErrorCode = 0;
                    // Carry the code and message of whichever step failed into
                    // UpdateRetryCountAndError. A code of 0 means no step has recorded an error
                    // yet.
                    string fallbackErrorMsg = string.Empty;

                    _logger.LogDebug("Task {TaskId} - Processing QItem ID {QItemId}", Task.CurrentId, _sfq.QItemID);

                        //Get Item's data (payload)

                        string subdomain = _sfq.GetFromItemBlob("subdomain");
                        string zoneId = _sfq.GetFromItemBlob("zoneid");
                        string asyncOpId = _sfq.GetFromItemBlob("opid");
                        string bucketPath = _sfq.GetFromItemBlob("bp");
                        string direction = _sfq.GetFromItemBlob("direction");
                        string fileId = _sfq.GetFromItemBlob("fileid");
                        string accountId = _sfq.GetFromItemBlob("accountid");
                        string parentId = _sfq.GetFromItemBlob("pid");
                        string filePath = _sfq.GetFromItemBlob("filepath");
                        string fileName = _sfq.GetFromItemBlob("filename");
                        string destinationFileName = _sfq.GetFromItemBlob("destinationfilename");
                        // A missing retrycount counts as 0. A non-numeric one throws into the
                        // outer catch.
                        retryCount = _sfq.GetFromItemBlob("retrycount") == null ? 0 : int.Parse(_sfq.GetFromItemBlob("retrycount"));
                        // The zone secret comes from OnPremise and not from the item's payload.
                        string secret = OnPremise.GetZoneSecret();


                        // This context carries subdomain, zone and op id for every platform call
                        // and notification below.
                        SFContext sfContext = GetSFContext(subdomain, zoneId, secret, asyncOpId);


                        if (retryCount != 0)
                        {
                            //Retries up to 3 times, waiting 20, then 40, then 80 secs.
                            if (retryCount > 3)
                            {
                                //Give up... and then delete the qitem
                                _logger.LogDebug("Failed to copy. Giving up.");

                                // Reports the error code and message stored on the item by its
                                // last failed attempt, then deletes the item. This branch returns
                                // before the final unlock-or-delete block.
                                SendErrorNotification(sfContext, asyncOpId, _sfq.ErrorCode, _sfq.ErrorMsg);
                                _logger.LogDebug("Trying to remove QItem ID " + _sfq.QItemID);
                                sendQSvcRequest("deleteQItem", QueueServiceId, _sfq, null, null, 0);

                                //Remove From Collection?
                                sfq.toBeRemoved = true;

                                //Return now
                                return;
                            }
                            else
                            {
                                // A negative count is treated as a first attempt with no wait. The
                                // sleep occupies this worker thread, so a waiting item uses up one
                                // of the maxThreads slots.
                                if (retryCount < 0)
                                    retryCount = 0;
                                else
                                    Thread.Sleep(10 * (int)Math.Pow(2, retryCount) * 1000);
                            }
                        }

                        //  Direction = Down
                        if (direction == "down")
                        {
                            _logger.LogDebug("Direction = down. Cloud or Private to Private copy");
                            string uniqueId;
                            string destinationPath;
                            string tmpPath;
                            // Empty when encryption is disabled; otherwise the encrypted-file
                            // extension is passed on to the destination-path calls.
                            string extension = OnPremise.IsEncrDisabled() ? string.Empty : Encryption.GetEncryptedFileExtensionToUse();

                            try
                            {
                                // Any InvalidPathException or UnauthorizedAccessException from the
                                // path calls in this block becomes a rejected item in the catches
                                // below.
                                bucketPath = FileCopyPathPolicy.GetBucket(bucketPath);
                                destinationPath = _sfq.GetFromItemBlob("destfilepath");

                                if (string.IsNullOrWhiteSpace(destinationPath))
                                {
                                    // Example: the 36-character GUID string loses its first two
                                    // characters and gains the prefix, giving a 36-character id
                                    // that starts with fi.
                                    uniqueId = "fi" + Guid.NewGuid().ToString().Substring(2);
                                    PathSelector.ValidateAccountId(accountId);
                                    destinationPath = PathSelector.Instance.MakeFilePath(accountId, uniqueId);
                                }
                                else
                                {
                                    // When a destination is supplied, the id reused for the upload
                                    // queue item is the file name at the end of that path.
                                    uniqueId = SFPathUtils.GetFileNameFromSFPath(destinationPath);
                                }

                                FileCopyPathPolicy.GetDestinationPath(storageLocation, bucketPath, destinationPath, extension);
                                // Each attempt gets a fresh copy-<guid> path under the storage
                                // location's files folder. The next step checks that the temporary
                                // path derived from it stays inside the storage location.
                                tmpPath = Path.Combine(storageLocation, "files", "copy-" + Guid.NewGuid().ToString());
                                PathContainment.EnsureWithinRoot(storageLocation, FileCopyPathPolicy.GetTemporaryFilePath(tmpPath));
                            }
                            catch (InvalidPathException)
                            {
                                // Rejecting still adds one to the retry count, so an item with a
                                // bad path is retried until the give-up branch deletes it.
                                RejectInvalidPath(_sfq, retryCount, "InvalidQueuePath");
                                sfq.toBeRemoved = true;
                                return;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                RejectInvalidPath(_sfq, retryCount, "UnsafePath");
                                sfq.toBeRemoved = true;
                                return;
                            }

                            int errorCode = 0;
                            MeldaRixApiV1File file = null;
                            bool temporaryFileCreated;

                            try
                            {
                                file = GetFileEx(sfContext, fileId, true);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(
                                    "Error getting file from V1: {Error} {StackTrace}",
                                    FileCopyRequestPolicy.GetSafeError(ex),
                                    ex.StackTrace);

                                // Maps the exception type to a getFileEx status code. It is stored
                                // as the fallback so that the null check below does not overwrite
                                // it with the generic code.
                                if (ex is SDKException)
                                    errorCode = StatusCode.ERROR_getFileEx_Platform_Failure;
                                else if (ex is IOException)
                                    errorCode = StatusCode.ERROR_getFileEx_IOException;
                                else if (ex is OutOfMemoryException)
                                    errorCode = StatusCode.ERROR_getFileEx_OutOfMemoryException;
                                else
                                    errorCode = StatusCode.ERROR_getFileEx_Exception;

                                fallbackErrorCode = errorCode;
                                fallbackErrorMsg = "CopyFile.getFileEx: Caught " + ex.GetType().Name + " while retrieving file info for FileID " + fileId;

                            }

                            // Reached both when the lookup threw and when it returned null. Only
                            // the second case still needs a default code.
                            if (file == null)
                            {
                                _logger.LogError("Could not retrieve file info. File ID: " + fileId);

                                if (fallbackErrorCode == 0)
                                {
                                    fallbackErrorCode = StatusCode.ERROR_getFileEx_Other_Failure;
                                    fallbackErrorMsg = "CopyFile.getFileEx: Could not retrieve file info. File ID: " + fileId;
                                }

                                UpdateRetryCountAndError(_sfq, retryCount, fallbackErrorCode, fallbackErrorMsg);
                                sfq.toBeRemoved = true;
                                return;
                            }

                            // Cleared because GetFile supplies its own code and message through
                            // out parameters.
                            fallbackErrorCode = 0;
                            fallbackErrorMsg = string.Empty;

                            //get the file based on the source path
                            FileInfo tmpFile = GetFile(sfContext, file.Id, tmpPath, bucketPath, PathSelector.ConvertSFFilePathToKey(destinationPath), _sfq, out fallbackErrorCode, out fallbackErrorMsg, out temporaryFileCreated, true);

                            // GetFile returns null on any failure and reports the reason through
                            // out parameters. ERROR_InvalidQueueItem means GetFile already logged
                            // a path rejection as a warning, so no second error is logged.
                            if (tmpFile == null)
                            {
                                if (fallbackErrorCode != StatusCode.ERROR_InvalidQueueItem)
                                    _logger.LogError("Could not download file. File ID " + file.Id);

                                try
                                {
                                    // Deletes only when GetFile got as far as creating the file.
                                    // An IOException during the delete is logged, and the retry
                                    // update still runs.
                                    if (temporaryFileCreated)
                                        FileCopyPathPolicy.DeleteTemporaryFile(tmpPath);
                                }
                                catch (UnauthorizedAccessException)
                                {
                                    RejectInvalidPath(_sfq, retryCount, "UnsafeTemporaryPath");
                                    sfq.toBeRemoved = true;
                                    return;
                                }
                                catch (IOException ex)
                                {
                                    _logger.LogError(
                                        "Failed to delete temporary file. QItemId: {QItemId}, {Error}",
                                        _sfq.QItemID,
                                        FileCopyRequestPolicy.GetSafeError(ex));
                                }

                                if (fallbackErrorCode == 0)
                                {
                                    fallbackErrorCode = StatusCode.ERROR_getFile_Other_Failure;
                                    fallbackErrorMsg = "Could not get the file. Direction = down. File ID: " + fileId;
                                }

                                UpdateRetryCountAndError(_sfq, retryCount, fallbackErrorCode, fallbackErrorMsg);
                                //Remove From Collection?
                                sfq.toBeRemoved = true;
                                return;
                            }

                            try
                            {
                                // Hands the temporary path to CopyToDestination together with the
                                // same storage root, bucket, destination path and extension that
                                // were checked above.
                                FileCopyPathPolicy.CopyToDestination(storageLocation, bucketPath, destinationPath, extension, tmpPath);
                            }
                            catch (UnauthorizedAccessException)
                            {
                                RejectInvalidPath(_sfq, retryCount, "UnsafeCopyPath");
                                sfq.toBeRemoved = true;
                                return;
                            }

                            // The fetched file record takes the queue item's zone, its parent and
                            // an optional trimmed new name before the notification describes it.
                            file.ZoneId = zoneId;
                            file.ParentId = parentId;

                            if (!string.IsNullOrWhiteSpace(destinationFileName))
                                file.Name = destinationFileName.Trim();

                            // Returns the raw acknowledgement string, which is parsed on the next
                            // lines without signature parameters.
                            string ackString = SendNotification(sfContext, file, asyncOpId, destinationPath, bucketPath);
                            MeldaRixUploadAcknowledgement ack = null;

                            ack = MeldaRixUploadAcknowledgement.FromXmlString(ackString, Array.Empty<XmlSignatureParameters>());

                            // Failures from here on are only logged. The item still reaches the
                            // final delete, so a missing or empty acknowledgement does not trigger
                            // a retry.
                            if (ack != null && ack.SavedFiles != null && ack.SavedFiles.Length > 0)
                            {
                                if (ack.SavedItems != null && ack.SavedItems.Items.Length > 0)
                                {
                                    try
                                    {
                                        // Only the first saved item is queued. If it is not an
                                        // ItemUpload, nothing is queued and nothing is logged.
                                        ItemUpload iu = ack.SavedItems.Items[0] as ItemUpload;

                                        if (iu != null)
                                        {
                                            string ts = DateTime.Now.ToUniversalTime().Ticks.ToString();

                                            // The new upload item is keyed by the file's unique id
                                            // and stamped with the current UTC tick count.
                                            SFQItem qitem = new SFQItem(uniqueId, "upload", ts, "None", "None", string.Empty, string.Empty, "0", string.Empty, "None", "1");

                                            qitem.AddToItemBlob("filename", iu.Filename);
                                            qitem.AddToItemBlob("fileid", iu.FileID);
                                            qitem.AddToItemBlob("filepath", iu.FilePath);
                                            qitem.AddToItemBlob("bucket", bucketPath);
                                            qitem.AddToItemBlob("meldarixhost", sfContext.Subdomain);

                                            AddItemToUploadQueues(qitem);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogError(
                                            "Not populating upload queue. OpId:{OpId} fileId:{FileId} fileName:{FileName}. {Error} {StackTrace}",
                                            asyncOpId,
                                            fileId,
                                            fileName,
                                            FileCopyRequestPolicy.GetSafeError(ex),
                                            ex.StackTrace);
                                    }
                                }
                                else
                                {
                                    _logger.LogError(
                                        "Error in acknowledgement - Empty SavedItems. Not populating upload queue. OpId:{OpId} fileId:{FileId} fileName:{FileName}. Payload omitted.",
                                        asyncOpId,
                                        fileId,
                                        fileName);
                                }
                            }
                            else
                            {
                                _logger.LogError(
                                    "Null acknowledgement or Empty SavedFiles. Not populating upload queue. OpId:{OpId} fileId:{FileId} fileName:{FileName}. Payload omitted.",
                                    asyncOpId,
                                    fileId,
                                    fileName);
                            }
                        }
                        else
                        {
                            // Unsupported directions record a retry and the error, then return
                            // without a delete or unlock.
                            _logger.LogError($"Direction '{direction}' is not supported. AsyncOperation ID: {asyncOpId}.");
                            // The count still goes up, so after enough attempts with an
                            // unsupported direction the give-up branch reports the error and
                            // deletes the item.
                            UpdateRetryCountAndError(_sfq, retryCount, StatusCode.ERROR_getFileEx_Exception, $"CopyFile: Direction '{direction}' is not supported. AsyncOperation ID: {asyncOpId}.");
                            //Remove From Collection?
                            sfq.toBeRemoved = true;
                            return;
                        }
                    }
            }
            catch (Exception ex)
            {
                // Any exception that reaches here also skips the final delete/unlock. A locked
                // item gets a retry and the error recorded.
                _logger.LogError("Item processing failed: {Error} {StackTrace}", FileCopyRequestPolicy.GetSafeError(ex), ex.StackTrace);
                // Retry state is recorded only when the lock was verified and the item was read
                // again. TryParse leaves 0 when the stored count is missing or not numeric, so the
                // update then stores 1.
                if (result && _sfq != null)
                {
                    int.TryParse(_sfq.GetFromItemBlob("retrycount"), out int failedRetryCount);
                    UpdateRetryCountAndError(_sfq, failedRetryCount, StatusCode.ERROR_getFileEx_Exception, "CopyFile: Caught " + ex.GetType().Name + " while processing QItem " + _sfq.QItemID);
                }
                sfq.toBeRemoved = true;
                return;
            }

            //If Everything works, Remove Item
            if (result)
            {
                // Deletes the item after a successful down copy, including when the
                // acknowledgement or upload-queue step only logged an error. Otherwise the unlock
                // sends the re-read item if there is one, else the fetched copy.
                _logger.LogDebug("Trying to remove QItem ID " + _sfq.QItemID);
                sendQSvcRequest("deleteQItem", QueueServiceId, _sfq, null, null, 0);
            }
            else
            {
                //Lets release the Queue Item
                if (string.IsNullOrEmpty(sendQSvcRequest("updateQItem", QueueServiceId, (_sfq != null) ? _sfq : sfq.item, null, "unlock", 0)))
                {
                    result = false;
                }

            }
            //Remove From the lcoal collection
            sfq.toBeRemoved = true;

        }

        /// <summary>
        /// Builds the platform context from the item's subdomain, zone id and op id, plus the zone
        /// secret passed in.
        /// </summary>
        private SFContext GetSFContext(string subdomain, string zoneId, string secret, string opId)
        {
            Zone zone = new Zone
            {
                Id = zoneId,
                Secret = secret
            };
            
            return new SFContext(subdomain, zone, opId);
        }

        /// <summary>
        /// Returns null without calling the service when the context or file id is null. Service
        /// exceptions propagate to ProcessItem, which maps them to getFileEx status codes.
        /// </summary>
        private MeldaRixApiV1File GetFileEx(SFContext context, string fileid, bool includeDeleted = false)
        {
            MeldaRixApiV1File file = null;

            if (context != null && fileid != null)
            {
                file = _fileService.GetById(context, fileid, includeDeleted);
            }
            return file;
        }

        /// <summary>
        /// Downloads one file into a temporary file derived from localpath and returns null on any
        /// failure, with errorCode and errorMsg set. Each step sets its own code. An exception that
        /// escapes with no code gets 61 for an IOException and 60 otherwise. temporaryFileCreated
        /// tells the caller whether cleanup is needed.
        /// </summary>
        private FileInfo GetFile(SFContext context, string fileid, string localpath, string bucket, string fileKey, SFQItem sfq, out int errorCode, out string errorMsg, out bool temporaryFileCreated, bool includeDeleted = false)
        {
            MeldaRixApiV1File file = null;
            FileInfo tmpFile = null;
            Stream responseStream = null;
            FileStream outputStream = null;

            errorCode = 0;
            errorMsg = string.Empty;
            temporaryFileCreated = false;

            try
            {
                if (context != null && fileid != null)
                {
                    try
                    {
                        // Looks the file up again with the same includeDeleted flag. A failure
                        // sets a code and rethrows, so the outer catch logs it and keeps that
                        // code.
                        file = _fileService.GetById(context, fileid, includeDeleted);
                    }
                    catch (Exception ex)
                    {
                        if (ex is SDKException)
                            errorCode = StatusCode.ERROR_getFile_GetById_Platform_Failure;
                        else if (ex is IOException)
                            errorCode = StatusCode.ERROR_getFile_GetById_IOException;
                        else if (ex is OutOfMemoryException)
                            errorCode = StatusCode.ERROR_getFile_GetById_OutOfMemoryException;
                        else
                            errorCode = StatusCode.ERROR_getFile_GetById_Exception;

                        errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while retrieving file info for FileID " + fileid;
                        throw;
                    }
                }

                if (file == null)
                {
                    errorCode = StatusCode.ERROR_getFile_GetById_Other_Failure;
                    errorMsg = "CopyFile.getFile: Could not retrieve file info. File ID: " + fileid;
                    return null;
                }

                //create the key
                byte[] key = null;
                // Starts as true so that a failure before the encryption state is read gets no
                // key-specific code. Example: if GetEncrPartFromKey throws, isEncDisabled is still
                // true, the catch skips ERROR_getFile_GetEncKey_Failure, and the outer catch
                // assigns 60 or 61.
                bool isEncDisabled = true;
                try
                {
                    string encrPart = SFPathUtils.GetEncrPartFromKey(fileKey);
                    isEncDisabled = OnPremise.IsEncrDisabled();
                    if (!isEncDisabled)
                        key = Encryption.CreateEncryptionKey(bucket, encrPart, string.Empty);
                }
                catch (Exception ex)
                {
                    if (!isEncDisabled && key == null)
                    {
                        errorCode = StatusCode.ERROR_getFile_GetEncKey_Failure;
                        errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while retrieving encryption key. File ID: " + fileid;
                    }
                    throw;
                }

                try
                {
                    // Checks the temporary path before creating the directory, so a rejected path
                    // creates nothing. Rejections return ERROR_InvalidQueueItem directly with only
                    // a warning and bypass the outer error log.
                    FileCopyPathPolicy.GetTemporaryFilePath(localpath);
                    Directory.CreateDirectory(localpath);
                }
                catch (UnauthorizedAccessException)
                {
                    errorCode = StatusCode.ERROR_InvalidQueueItem;
                    errorMsg = "FileCopy path rejected: UnsafeTemporaryPath";
                    _logger.LogWarning("FileCopy path rejected. QItemId: {QItemId}, reason: {Reason}", sfq.QItemID, "UnsafeTemporaryPath");
                    return null;
                }
                catch (Exception ex)
                {
                    errorCode = StatusCode.ERROR_getFile_TempDirCreation_Failure;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while creating temporary folder.";
                    throw;
                }

                string tmpFilePath;

                try
                {
                    // Resolved again once the directory exists. This path is the one wrapped in
                    // the returned FileInfo.
                    tmpFilePath = FileCopyPathPolicy.GetTemporaryFilePath(localpath);
                }
                catch (UnauthorizedAccessException)
                {
                    errorCode = StatusCode.ERROR_InvalidQueueItem;
                    errorMsg = "FileCopy path rejected: UnsafeTemporaryPath";
                    _logger.LogWarning("FileCopy path rejected. QItemId: {QItemId}, reason: {Reason}", sfq.QItemID, "UnsafeTemporaryPath");
                    return null;
                }

                _logger.LogDebug("CopyFile::Downloading file " + file.Name + ", " + file.Id);

                // GetContentStream sets errorCode and errorMsg itself. A null stream returns with
                // those values unchanged.
                responseStream = _fileService.GetContentStream(context, file, out errorCode, out errorMsg);

                if (responseStream == null)
                    return null;

                //everything is ok lets create the local file
                try
                {
                    outputStream = FileCopyPathPolicy.CreateTemporaryFile(localpath);
                    // Set right after creation, so the caller deletes the file even when saving
                    // fails later.
                    temporaryFileCreated = true;
                }
                catch (UnauthorizedAccessException)
                {
                    errorCode = StatusCode.ERROR_InvalidQueueItem;
                    errorMsg = "FileCopy path rejected: UnsafeTemporaryPath";
                    _logger.LogWarning("FileCopy path rejected. QItemId: {QItemId}, reason: {Reason}", sfq.QItemID, "UnsafeTemporaryPath");
                    return null;
                }
                catch (Exception ex)
                {
                    errorCode = StatusCode.ERROR_getFile_FileStream_Exception;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + " while trying to create FileStream. File ID: " + fileid;
                    throw;
                }

                // Writes the response stream to the temporary file using the key. A non-zero
                // ErrorCode from the saver becomes this method's code and message.
                FileSaverResponse saveResponse = _fileSaver.SaveToDisk(outputStream, responseStream, key, isEncDisabled, sfq, fileid);
                if (saveResponse.ErrorCode != 0)
                {
                    errorCode = saveResponse.ErrorCode;
                    errorMsg = saveResponse.ErrorMessage;
                    return null;
                }

                tmpFile = new FileInfo(tmpFilePath);
            }
            catch (Exception ex)
            {
                if (errorCode == 0)
                {
                    // Fills in a code only when no step has set one, so codes set by steps that
                    // rethrew are kept.
                    errorCode = ex is IOException ? 61 : 60;
                    errorMsg = "CopyFile.getFile: Caught " + ex.GetType().Name + ". File ID: " + fileid;
                }

                _logger.LogError(
                    "GetFile failed. FileId: {FileId}, includeDeleted: {IncludeDeleted}, {Error} {StackTrace}",
                    fileid,
                    includeDeleted,
                    FileCopyRequestPolicy.GetSafeError(ex),
                    ex.StackTrace);
            }

            finally
            {
                // Runs on every path, including the early returns from inside the try.
                if (outputStream != null)
                    outputStream.Close();

                if (responseStream != null)
                    responseStream.Close();
            }
            return tmpFile;
        }

        /// <summary>
        /// Builds the copy-complete XML notification for the single copied file and posts it. The
        /// acknowledgement string it returns is parsed by ProcessItem.
        /// </summary>
        private string SendNotification(SFContext context, MeldaRixApiV1File file, string opid, string filepath, string bp)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>
            {
                { "opid", opid },
                { "filepath", filepath }
            };

            var notification = new MeldaRixUploadNotification()
            {
                UploadID = "",
                UserAgent = "StorageCenter",
                UploadBatchID = "",
                BytesUploaded = file.Size,
                IsLastFile = true,
                IpAddress = ""
            };

            notification.Add(new ItemUpload(file.Name, file.Size, filepath, file.MD5));

            notification.AddMetadata("pid", file.ParentId);
            notification.AddMetadata("zid", file.ZoneId);
            // Example: an expiration time of 14:05:09 is written as 02:05:09 PM after a
            // month-first date, using a 12-hour clock and invariant-culture AM/PM markers.
            notification.AddMetadata("expirationdate", file.ExpirationDate.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture));
            notification.AddMetadata("notify", "true");
            notification.AddMetadata("details", file.Description);
            notification.AddMetadata("opid", opid);
            notification.AddMetadata("isrequest", "false");
            notification.AddMetadata("isbatch", "true");
            notification.AddMetadata("unzip", "false");
            notification.AddMetadata("overwrite", "false");
            notification.AddMetadata("uploadtool", "StorageCenter");
            notification.AddMetadata("bp", bp);

            string requestStr = notification.ToXmlString(Array.Empty<XmlSignatureParameters>());
            _logger.LogDebug("FileCopy notification sent; payload omitted.");

            // Posts to the same storagecenter copycomplete endpoint as SendErrorNotification, with
            // an XML body built without signature parameters.
            string ackStr = RestApiV1Client.API.RestApiV1Client.PostRawSDKMessage(context, "storagecenter", "copycomplete", metadata, "text/xml", requestStr);

            return ackStr;
        }

        /// <summary>
        /// Reports a given-up item on the copy-complete endpoint. The error code goes in the
        /// metadata and the message goes in a plain-text body, and the response is ignored.
        /// </summary>
        private static void SendErrorNotification(SFContext context, string opid, string errorCode, string errMsg)
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>
            {
                { "opid", opid },
                { "error", errorCode }
            };

            RestApiV1Client.API.RestApiV1Client.PostRawSDKMessage(context, "storagecenter", "copycomplete", metadata, "text/plain", errMsg);
        }

        /// <summary>
        /// Logs a warning and records ERROR_InvalidQueueItem with the reason, which counts as one
        /// more retry.
        /// </summary>
        internal void RejectInvalidPath(SFQItem item, int retryCount, string reason)
        {
            _logger.LogWarning("FileCopy path rejected. QItemId: {QItemId}, reason: {Reason}", item.QItemID, reason);
            UpdateRetryCountAndError(item, retryCount, StatusCode.ERROR_InvalidQueueItem, "FileCopy path rejected: " + reason);
        }

        /// <summary>
        /// Example: an item read with count 2 is stored with retrycount 3, and a later run that
        /// reads a count above 3 gives up. A missing or Error response from the update is logged
        /// and not repeated. Exceptions, including deserialization errors, are logged and
        /// swallowed, and a null item is skipped without a log.
        /// </summary>
        private void UpdateRetryCountAndError(SFQItem sfqitem, int existingRetrycount, int errorCode, string errorMsg)
        {
            try
            {
                int retryCount = existingRetrycount + 1;

                if (sfqitem != null)
                {
                    sfqitem.AddToItemBlob("retrycount", retryCount.ToString());
                    sfqitem.ErrorCode = errorCode.ToString();
                    sfqitem.ErrorMsg = errorMsg;
                    string updateResult = _updateQueueItem(sfqitem);
                    var updateResponse = string.IsNullOrEmpty(updateResult)
                        ? null
                        : SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(updateResult);

                    if (updateResponse == null || updateResponse.Error)
                    {
                        _logger.LogError("Failed to update retry state for QItemId: {QItemId}", sfqitem.QItemID);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    "Failed to update retry state for QItemId: {QItemId}, {Error} {StackTrace}",
                    sfqitem?.QItemID,
                    FileCopyRequestPolicy.GetSafeError(ex),
                    ex.StackTrace);
            }
        }
    }
}
