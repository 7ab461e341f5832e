/*
 * Uploads files from the local persistent storage cache to cloud storage, driven by an upload
 * queue held by the queue service. A run checks that cloud storage is enabled and configured,
 * makes sure the queue exists (creating it if absent), then fetches one batch of items. The batch
 * is processed in parallel in two passes: first, items with no error code are locked, uploaded and
 * removed; then every item not removed is retried. ProcessQueueItem records its outcome in an
 * UploadError value, and its finally block uses that value to delete, unlock or leave the queue
 * item. Setting ToBeRemoved on a wrapper is how the first pass tells ProcessQueue which items to
 * leave out of the second.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageInterfaces.Model;
using MeldaRix.StorageCenter.CloudStorageUploaderService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService
{
    /// <summary>
    /// Each Execute call handles at most one batch, synchronously on the calling thread.
    /// </summary>
    public class CloudStorageUploaderTask : IServiceTask
    {
        private readonly ILogger<CloudStorageUploaderTask> _logger;
        private readonly CloudStorageUploaderTaskOptions _options;
        private readonly StorageCenterOptions _storageCenterOptions;

        public CloudStorageUploaderTask(ILogger<CloudStorageUploaderTask> logger,
            IOptionsSnapshot<CloudStorageUploaderTaskOptions> options,
            IOptionsSnapshot<StorageCenterOptions> scOptions)
        {
            _logger = logger;
            // Option values are read once here, so a run uses the configuration as it stood when
            // this instance was created.
            _options = options.Value;
            _storageCenterOptions = scOptions.Value;
        }

        /// <summary>
        /// The cancellation token is not observed, and the returned task is already complete.
        /// </summary>
        public Task Execute(CancellationToken ct)
        {
            // The queue service is contacted only when cloud storage is both enabled and
            // configured.
            if(CheckIfCloudStorageEnabled())
            {
                if (InstallQueueIfNecessary())
                {
                    _logger.LogDebug("StorageLocation is {Location}", _storageCenterOptions.StorageLocation);
                    ProcessQueue();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns true only when cloud storage is enabled and the account name, secret key and
        /// container name are all non-empty.
        /// </summary>
        private bool CheckIfCloudStorageEnabled()
        {
            using(_logger.BeginScope("CheckIfCloudStorageEnabled"))
            {
                if (!OnPremise.IsCloudStorageEnabled())
                {
                    _logger.LogDebug("Cloud is disabled");
                    return false;
                }

                var cloudInfo = StorageConfig.GetSource();

                //check to make sure there is cloud storage info available
                if (string.IsNullOrEmpty(cloudInfo.GetAccountName()) || string.IsNullOrEmpty(cloudInfo.GetSecretKey()) || string.IsNullOrEmpty(cloudInfo.GetContainerName()))
                {
                    _logger.LogError("Cloud information is missing");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns true when the queue already exists or was just created, and false on an error
        /// response, a failed create, or any exception.
        /// </summary>
        private bool InstallQueueIfNecessary()
        {
            using (_logger.BeginScope("InstallQueueIfNecessary"))
            {
                try
                {
                    var queueResponse = sendQSvcRequest("getqueue", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1");
                    var apiResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(queueResponse);

                    if (apiResponse.Error)
                    {
                        _logger.LogError("Unable to get queue data. StorageCenter might not be configured.");
                        return false;
                    }

                    var jsonRes = GetValuesFromJSON(queueResponse, "getqueue", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", out string message);
                    
                    // Any parsed result that is not a Queue is taken to mean the queue is absent,
                    // so an upload-type queue named CloudUploadQueue is created under the same id.
                    if (jsonRes is not Queue)
                    {
                        queueResponse = sendQSvcRequest("createQueue", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", null, "CloudUploadQueue", "upload");
                        apiResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(queueResponse);

                        if (apiResponse.Error)
                        {
                            _logger.LogError("Failed to create upload queue {QueueId}; error message = {Message}; response = {Response}. SZ might not be configured", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", apiResponse.ErrorMessage, queueResponse);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception occurred during creation queue");
                    return false;
                }

                return true;
            }
        }

        private void ProcessQueue()
        {
            using (_logger.BeginScope("ProcessQueue"))
            {
                try
                {
                    _logger.LogDebug("Began processing queue (batchSize:{BatchSize})", _options.BatchSize);

                    // BatchSize caps how many items one run fetches, so items beyond it wait for a
                    // later run.
                    var getQItem = sendQSvcRequest("getQItems", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", null, null, null, batchSize: _options.BatchSize);
                    var res = GetValuesFromJSON(getQItem, "getQItems", null, out string message);

                    // A result that is not a list, or an empty list, ends the run without error;
                    // the empty status is logged only when LogEmptyQueueStatus is set.
                    if (res is not List<SFQItem> qItems || qItems.Count < 1)
                    {
                        if (_options.LogEmptyQueueStatus)
                        {
                            _logger.LogInformation("No items in upload queue");
                        }
                        return;
                    }

                    // Each item starts with ToBeRemoved false; it becomes true only when its queue
                    // entry is deleted.
                    var itemsYetToBeProcessed = qItems.Select(x => new UploadQItem(x, false)).ToList();
                    _logger.LogDebug("Got {Count} files. First process all items which are not tried before", itemsYetToBeProcessed.Count);

                    // The loop indexes a separate copy because RemoveAll runs on
                    // itemsYetToBeProcessed afterwards.
                    var queueItemsToBeProcessed = itemsYetToBeProcessed.ToList();
                    // MaxNumberOfThreads bounds concurrency in both passes; each iteration writes
                    // only to its own wrapper.
                    var opts = new ParallelOptions { MaxDegreeOfParallelism = _options.MaxNumberOfThreads };
                    Parallel.For(0, queueItemsToBeProcessed.Count, opts, (i) =>
                    {
                        ProcessQueueItem(queueItemsToBeProcessed[i], false);
                    });
                    // Example: 10 items fetched and 7 uploaded and deleted leaves 3 for the retry
                    // pass, namely items skipped for an error state, items whose lock or upload
                    // failed, and items still present in the cache.
                    itemsYetToBeProcessed.RemoveAll(x => x.ToBeRemoved == true);

                    _logger.LogDebug("Done Processing items that are not tried before. Remaining: {Count}", itemsYetToBeProcessed.Count);

                    if(itemsYetToBeProcessed.Count > 0)
                    {
                        _logger.LogDebug("Now process all items which have been tried before");
                        // When nothing was removed, the first-pass copy already holds the same
                        // items and is reused.
                        if(queueItemsToBeProcessed.Count != itemsYetToBeProcessed.Count)
                        {
                            queueItemsToBeProcessed = itemsYetToBeProcessed.ToList();
                        }

                        // The retry pass passes isFailedRetryMode as true, which changes how both
                        // error-state and clean items are handled.
                        Parallel.For(0, queueItemsToBeProcessed.Count, opts, (i) =>
                        {
                            ProcessQueueItem(queueItemsToBeProcessed[i], true);
                        });
                    }
                    itemsYetToBeProcessed.Clear();

                    _logger.LogDebug("Finished processing queue (batchSize:{BatchSize})", _options.BatchSize);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled Exception occurred");
                }
            }
        }

        /// <summary>
        /// In the first pass, error-state items are skipped, and clean items are locked, uploaded
        /// and then deleted or unlocked. In retry mode, error-state items are fetched again, locked
        /// and uploaded, while clean items are only locked and then released.
        /// </summary>
        private void ProcessQueueItem(UploadQItem uploadQItem, bool isFailedRetryMode)
        {
            using (_logger.BeginScope("ProcessQueueItem"))
            {
                // Stays null until the locked copy has been read back, so every use in the finally
                // block must tolerate null.
                SFQItem? lockedQItem = null;
                UploadError errorType = UploadError.NoError;
                string lockedItemPath = string.Empty;
                // When false, no upload happens and the finally block only releases a lock this
                // instance actually holds.
                bool shouldUpdateQueue = true;

                _logger.LogDebug("QItem id:{ItemId} Item blob:{Blob} Item error:{ErrorCode}",
                    uploadQItem.Item.QItemID,
                    string.Join("|", uploadQItem.Item.ItemBlob),
                    uploadQItem.Item.ErrorCode);

                try
                {
                    // Code can equal NoError inside this branch only when parsing failed.
                    if (Enum.TryParse(uploadQItem.Item.ErrorCode, out UploadError code) == false || code != UploadError.NoError)
                    {
                        if (isFailedRetryMode == false)
                        {
                            _logger.LogDebug("ERROR: Item '{ItemId}' is in error state. ErrorCode = {Error}. Skipping....",
                                uploadQItem.Item.QItemID,
                                uploadQItem.Item.ErrorCode);

                            // A failed parse is therefore recorded as Unknown. With
                            // shouldUpdateQueue still true, the finally block sends an unlock for
                            // the item and writes the code back unless it is Unknown.
                            errorType = code == UploadError.NoError ? UploadError.Unknown : code;
                            // Can't process right now, return. The item is in a failed state and
                            // can only be processed after Second Chance verification
                            return;
                        }

                        // The item is read again so that the lock request below carries the
                        // queue's current copy rather than the one taken at batch time.
                        var qItemResponse = sendQSvcRequest("getQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", uploadQItem.Item);
                        
                        // Fetch the item again prior to processing.
                        var qItem = GetValuesFromJSON(qItemResponse, "getQItem", null, out string err) as SFQItem;
                        if (qItem == null)
                        {
                            _logger.LogError("Second attempt to retrieve item {QItemID} from queue failed with message: {Response}", uploadQItem.Item.QItemID, err);
                            // Unknown makes the finally block unlock the original batch copy while
                            // leaving its error code as it was.
                            errorType = UploadError.Unknown;
                            return;
                        }

                        uploadQItem.Item = qItem;
                    }
                    else
                    {
                        // In retry mode a clean item is most likely one that failed to lock in the
                        // first pass. It is locked and then released again without being uploaded.
                        shouldUpdateQueue = !isFailedRetryMode;
                    }

                    // switch to update queue because either file is at no error or second chance error
                    // try to lock queue item
                    var qSvcResponse = sendQSvcRequest("updateQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", uploadQItem.Item);
                    // A null or error response becomes FailedToLockItem, and the finally block
                    // then leaves the item untouched.
                    var qSvcRes = GetValuesFromJSON(qSvcResponse, "updateQItem", null, out string responseError) as QueueSvcResponse;
                    if (qSvcRes == null || qSvcRes.error)
                    {
                        _logger.LogInformation("Failed to lock qitem {ItemId}. Error: {responseError}",
                            uploadQItem.Item.QItemID,
                            responseError);

                        errorType = UploadError.FailedToLockItem;
                        return;
                    }

                    try
                    {
                        // The item is read back because only the stored lock owner shows whether
                        // this storage center won the lock.
                        var lockedItemResponse = sendQSvcRequest("getQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", uploadQItem.Item);
                        lockedQItem = GetValuesFromJSON(lockedItemResponse, "getQItem", null, out string retrievalError) as SFQItem;
                        if(lockedQItem == null)
                        {
                            // The throw lands in the catch just below, so a missing item and a
                            // failed request are handled the same way.
                            throw new NullReferenceException("'lockedQItem' returned as null.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception thrown while getting locked QItem: {ItemId}", uploadQItem.Item.QItemID);
                        // With lockedQItem still null, the finally block unlocks the original copy
                        // and writes FailedToGetLockedItem into its error code.
                        errorType = UploadError.FailedToGetLockedItem;
                        return;
                    }

                    // check my own information and if it's mine then go for next steps
                    if (!lockedQItem.IsLockedBy(_storageCenterOptions.StorageCenterId))
                    {
                        // Another owner holds the lock. FailedToLockItem leaves the item alone, so
                        // that owner's processing is not disturbed.
                        _logger.LogInformation("Couldn't get the lock qitem {ItemId}", lockedQItem.QItemID);

                        errorType = UploadError.FailedToLockItem;
                        // File is either already locked or being processed by some other process. Just ignore it.
                        return;
                    }

                    // Locking the item is considered an update queue operation.
                    // Upload to cloud provider is done only if it's locked successfully otherwise it's skipped.
                    if (shouldUpdateQueue)
                    {
                        var filename = lockedQItem.GetFromItemBlob("filename");
                        var fileId = lockedQItem.GetFromItemBlob("fileid");
                        // The path is kept outside this block so the finally block can check the
                        // cloud even after a failed upload.
                        lockedItemPath = lockedQItem.GetFromItemBlob("filepath");
                        var bucket = lockedQItem.GetFromItemBlob("bucket");
                        var cloudContainer = StorageConfig.GetSource().GetContainerName();

                        // Multipart upload
                        if (SplitFileName.IsMultiPartFilename(lockedItemPath))
                        {
                            // Parts are handled in order, and the first part that is missing or
                            // fails to upload stops the loop. Parts uploaded before that remain in
                            // the cloud.
                            string[] filePaths = SplitFileName.GetMultiPartFilePaths(lockedItemPath);
                            foreach (var filePath in filePaths)
                            {
                                var deffile = GetFileToUpload(filePath, bucket);

                                if (deffile == null)
                                {
                                    _logger.LogError("ERROR: Failed to get DeferredUploadFile object ({Name}, {Id}, {Path}, {Bucket})", filename, fileId, lockedItemPath, bucket);
                                    // FailedToGetFile makes the finally block check the cloud: if
                                    // every part is already there the queue item is deleted,
                                    // otherwise it is unlocked.
                                    errorType = UploadError.FailedToGetFile;
                                    return;
                                }

                                if (!UploadDeferredFile(deffile, cloudContainer, _options.DeleteAfterUpload))
                                {
                                    // FailedSave makes the finally block write that code into the
                                    // item and unlock it, so the item reaches the retry path in a
                                    // later batch.
                                    errorType = UploadError.FailedSave;
                                    return;
                                }
                            }
                        }
                        // Normal file upload
                        else
                        {
                            // The single-file path follows the same rules as one part of a
                            // multi-part file.
                            var deffile = GetFileToUpload(lockedItemPath, bucket);

                            if (deffile == null)
                            {
                                _logger.LogError("ERROR: Failed to get DeferredUploadFile object ({Name}, {Id}, {Path}, {Bucket})", filename, fileId, lockedItemPath, bucket);
                                errorType = UploadError.FailedToGetFile;
                                return;
                            }

                            if (!UploadDeferredFile(deffile, cloudContainer, _options.DeleteAfterUpload))
                            {
                                errorType = UploadError.FailedSave;
                                return;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred during processing queue item");
                    // Any other exception, including one thrown while building the file path,
                    // leads to an unlock with FailedUploadProcess.
                    errorType = UploadError.FailedUploadProcess;
                }
                finally
                {
                    if (shouldUpdateQueue)
                    {
                        // if no error occurred, remove item from the queue and delete file
                        if (errorType == UploadError.NoError)
                        {
                            // Even after a successful upload, the queue item is deleted only once
                            // the blob is confirmed in the cloud; otherwise it is just unlocked.
                            // lockedQItem cannot be null on this path.
                            DeleteQItemIfExistsInCloud(lockedQItem, uploadQItem, lockedItemPath, errorType);
                        }
                        else if (errorType == UploadError.FailedToGetFile)
                        {
                            _logger.LogError("Failed to find file in cache. Trying to remove queue item {ItemId}", lockedQItem?.QItemID);
                            // A file missing from the cache counts as done if the cloud already
                            // holds it. If not, the item is unlocked without changing its error
                            // code.
                            DeleteQItemIfExistsInCloud(lockedQItem, uploadQItem, lockedItemPath, errorType);
                        }
                        else if (errorType != UploadError.FailedToLockItem)
                        {
                            // Something bad happened. Try remove lock from queue item
                            SFQItem itemToUpdate = lockedQItem ?? uploadQItem.Item;
                            // Unknown keeps whatever error code the item already had.
                            if (errorType != UploadError.Unknown)
                            {
                                itemToUpdate.ErrorCode = errorType.ToString();
                            }

                            _logger.LogInformation("Failed to update queue item {ItemId}. Error: {ErrorType} {ErrorCode}",
                                itemToUpdate.QItemID,
                                errorType,
                                itemToUpdate.ErrorCode);

                            sendQSvcRequest("updateQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", itemToUpdate, action: "unlock");
                        }
                    }
                    else if (lockedQItem != null && errorType == UploadError.NoError)
                    {
                        // In retry mode only a clean item that this instance locked is released; a
                        // failed lock sends nothing.
                        sendQSvcRequest("updateQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", lockedQItem, action: "unlock");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the queue item only when the blob exists in the cloud, and sets ToBeRemoved so
        /// ProcessQueue leaves the item out of the retry pass; otherwise it unlocks the item as it
        /// is.
        /// </summary>
        private void DeleteQItemIfExistsInCloud(SFQItem lockedQItem, UploadQItem uploadQItem, string filePath, UploadError errorType)
        {
            if (ExistsInCloud(filePath))
            {
                _logger.LogInformation("Trying to remove QItem ID {ItemId}", lockedQItem?.QItemID);

                sendQSvcRequest("deleteQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", lockedQItem);
                uploadQItem.ToBeRemoved = true;
            }
            else
            {
                _logger.LogInformation("File doesn't exist in Cloud. Instead of remove, Unlock QItem ID:{ItemId} Error:{ErrorType} {ErrorCode}",
                    lockedQItem?.QItemID,
                    errorType,
                    lockedQItem?.ErrorCode);

                sendQSvcRequest("updateQItem", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1", lockedQItem, action: "unlock");
            }
        }

        /// <summary>
        /// Backslashes are converted to forward slashes for blob names. A multi-part path counts
        /// only when every part exists. An empty path or any exception returns false, so the item
        /// is unlocked rather than deleted.
        /// </summary>
        private bool ExistsInCloud(string? filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                _logger.LogError("CloudStorageUploader.ExistsInCloud: filepath is empty");
                return false;
            }

            try
            {
                if (SplitFileName.IsMultiPartFilename(filepath))
                {
                    foreach (var multiPartFilepath in SplitFileName.GetMultiPartFilePaths(filepath))
                    {
                        if (!ExistsWithExtCheck(multiPartFilepath.Replace("\\", "/")))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return ExistsWithExtCheck(filepath.Replace("\\", "/"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check if file exists in cloud. Exception");
                return false;
            }
        }

        private bool ExistsWithExtCheck(string blobName)
        {
            var cloudContainerName = StorageConfig.GetSource().GetContainerName();

            // during upload DeleteAfterUpload action only certain file types are uploaded with extension changes
            // check if current blob has extensions added to the name for extra verification
            // Ex: File "abc1-e372-a8d7d.docx" to "abc1-e372-a8d7d.docx.aenc" or "abc1-e372-a8d7d.docx.s3enc"

            // null condition in not expected in most cases, not handling
            var cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider()!;
            // The checks short-circuit: for "a/b.docx", the names "a/b.docx", "a/b.docx.aenc" and
            // "a/b.docx.s3enc" are tried in turn until one exists.
            return cloudStorageProvider.FileExists(cloudContainerName, blobName).ExecuteSync()
                || cloudStorageProvider.FileExists(cloudContainerName, blobName + ".aenc").ExecuteSync()
                || cloudStorageProvider.FileExists(cloudContainerName, blobName + ".s3enc").ExecuteSync();
        }

        private bool UploadDeferredFile(DeferredUploadFile file, string cloudContainer, bool deleteAfterUpload)
        {
            if (file == null)
            {
                _logger.LogError("DeferredFile for upload is null");
                return false;
            }

            // BasePath has its backslashes stripped, and the object key has its part after "*"
            // masked so the log does not expose it.
            var redactedPath = $"//{file.BasePath.Replace("\\", "")}/{cloudContainer}/{RedactEncryptionKeyFromFilePath(file.ObjectKey)}";
            _logger.LogInformation("UPLOADING: {Path} ({Size} bytes)", redactedPath, file.FileSize);

            bool success = UploadToCloudStorage(file, cloudContainer);

            if (success)
            {
                _logger.LogInformation("FILE SAVED: {Path}", redactedPath);
                if (deleteAfterUpload)
                {
                    _logger.LogDebug("Checking if file is present in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                    // The local copy is deleted only after the blob is confirmed in storage. A
                    // failed delete is logged and does not change the returned success.
                    if (ExistsWithExtCheck(file.ObjectKey))
                    {
                        _logger.LogInformation("File is found in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                        try
                        {
                            DeleteWithRetry(file.FilePath);
                            _logger.LogDebug("DELETED File in cache: {Path}", file.FilePath);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to delete file {Path0}", file.FilePath);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("File is not found in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                    }
                }
            }
            else
            {
                _logger.LogError("ERROR: File failed to save: {Path}", redactedPath);
            }

            return success;
        }

        /// <summary>
        /// Only IOException is retried. After failure n the wait is 2^n × 5 seconds (10, 20, 40, 80
        /// and 160 seconds), and the sixth failure is rethrown after about 310 seconds of waiting.
        /// The sleeps block a parallel worker thread.
        /// </summary>
        private void DeleteWithRetry(string? filePath, int maxRetries = 5)
        {
            //Retry with delay if Delete throws System.IO.IOException.
            using (_logger.BeginScope("DeleteWithRetry"))
            {
                int retryCount = 0;
                while (true)
                {
                    try
                    {
                        _logger.LogDebug("Trying to delete File in cache: {Path}", filePath);
                        File.Delete(filePath);
                        break;
                    }
                    catch (IOException ex)
                    {
                        _logger.LogError(ex, "IO Exception from Delete File:{Path} RetryCount:{RetryCount}", filePath, retryCount);
                        retryCount++;
                        if (retryCount > maxRetries) throw;
                    }
                    TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount) * 5);
                    _logger.LogDebug("Retrying in {Delay}", delay);
                    Thread.Sleep(delay);
                }
            }
        }

        private bool UploadToCloudStorage(DeferredUploadFile file, string cloudContainerName)
        {
            using (_logger.BeginScope("UploadToCloudStorage"))
            {
                try
                {
                    var objectKey = file.ObjectKey;
                    // The suffix is added when it appears anywhere in the local path, so the blob
                    // name matches one of the names ExistsWithExtCheck probes.
                    if (file.FilePath.Contains(".aenc"))
                    {
                        objectKey = objectKey + ".aenc";
                    }
                    else if (file.FilePath.Contains(".s3enc"))
                    {
                        objectKey = objectKey + ".s3enc";
                    }

                    var fileUploadRequest = new FileUploadRequest
                    {
                        FilePath = file.FilePath,
                        BucketName = cloudContainerName,
                        Key = objectKey
                    };

                    var cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider();

                    _logger.LogDebug("Uploading file to cloud storage from {FilePath}", fileUploadRequest.FilePath);
                    // The upload runs synchronously, and any exception from it is turned into
                    // false below.
                    cloudStorageProvider!.UploadFile(fileUploadRequest).ExecuteSync();
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception occurred during uploading file to Cloud storage");
                    return false;
                }
            }
        }

        /// <summary>
        /// filePath must contain a backslash. For "grp\\ab-cd", the root is "grp" and the file name
        /// is "ab_cd"; hyphens are replaced only in the file name. With no backslash, Substring(0,
        /// -1) throws and the caller records FailedUploadProcess.
        /// </summary>
        private DeferredUploadFile? GetFileToUpload(string filePath, string bucket)
        {
            var slash = filePath.IndexOf('\\');
            var keyFileName = filePath.Substring(slash + 1).Replace('-', '_');
            var filestoreroot = filePath.Substring(0, slash); //this is the contStGroupShortName now.

            var isEncrypted = false;

            // This avoids a doubled separator whether or not StorageLocation ends with a
            // separator, and joins with the platform's separator.
            var filesrc = Path.Combine(_storageCenterOptions.StorageLocation, "persistentstorage", bucket, filestoreroot, keyFileName);



            // Names are tried in the order plain, .aenc, .s3enc. When none of them exists, null is
            // returned and the caller treats it as FailedToGetFile.
            if (!File.Exists(filesrc))
            {
                if (File.Exists(filesrc + ".aenc"))
                {
                    isEncrypted = true;
                    keyFileName = keyFileName + ".aenc";
                    filesrc = filesrc + ".aenc";
                }
                else if (File.Exists(filesrc + ".s3enc"))
                {
                    isEncrypted = true;
                    keyFileName = keyFileName + ".s3enc";
                    filesrc = filesrc + ".s3enc";
                }
                else
                {
                    return null;
                }
            }

            // The fields are joined with "|" in this order: local source path, forward-slash queue
            // path, key file name with any suffix, and bucket.
            DeferredUploadFile? file = DeferredUploadFile.FromString(filesrc + "|" + filePath.Replace("\\", "/") + "|" + keyFileName + "|" + bucket);
            if (file != null)
            {
                file.IsEncrypted = isEncrypted;
                // The size is read from whichever local variant was found.
                file.FileSize = new FileInfo(filesrc).Length;
            }

            return file;
        }

        /// <summary>
        /// Everything from the first "*" onward is replaced, so "grp/ab*k1" becomes
        /// "grp/ab*XXXXXXXX"; a key without "*" is returned unchanged.
        /// </summary>
        private static string RedactEncryptionKeyFromFilePath(string objectKey)
        {
            string path = objectKey;
            if (path.Contains("*"))
            {
                path = path.Substring(0, path.IndexOf("*", StringComparison.Ordinal));
                path += "*XXXXXXXX";
            }

            return path;
        }
    }
}
