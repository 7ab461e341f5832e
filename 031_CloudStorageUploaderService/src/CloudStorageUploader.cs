/*
 * Runs a Windows service that copies queued files from local persistent storage to a cloud object
 * store. A timer periodically checks the cloud configuration and health and writes a status string
 * to the registry. The background loop waits until cloud storage is enabled and the upload queue
 * exists, then repeatedly pulls a batch of queue items and processes them in parallel. Each item
 * is locked in the queue service, and its file (or every part of a multi-part file) is found on
 * disk and uploaded. The item is then deleted once the file is confirmed in the cloud, or unlocked
 * with an error code. Stop sets a flag under _stopLock and pulses it, so the loop's timed waits
 * can end early.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CloudStorageUploaderService.Libraries;
using MeldaRix.StorageCenter.CloudStorageUploaderService;
using MeldaRix.StorageCenter.CloudStorageUploaderService.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageInterfaces.Model;
using Configuration = CloudStorageUploaderService.Libraries.Configuration;
using Timer = System.Timers.Timer;

namespace CloudStorageUploaderService {
    public class CloudStorageUploader : ServiceBaseClass {
        /// <summary>
        /// Written by Stop and SetStopped and read through the Stopping and Stopped properties,
        /// always under _stopLock.
        /// </summary>
        private bool _stopping;
        private bool _stopped;
        /// <summary>
        /// Current batch of queue items, shared by the parallel workers; successful items are
        /// removed from it under a lock on the list itself, and ProcessQueue uses what remains to
        /// drive its second pass.
        /// </summary>
        private List<SFQItem> uploadQItems;
        /// <summary>
        /// Cleared by ShutdownService; while false the loop keeps polling but never calls
        /// ProcessQueue.
        /// </summary>
        private bool _isOkayToRun = true;
        private static string uploadQid;
        private static SCConfig localSCConfig;
        /// <summary>
        /// Set once the queue lookup or creation succeeds and never reset, so the queue service is
        /// asked about the queue only until the first success.
        /// </summary>
        private static bool IsQueueInstalled;
        /// <summary>
        /// Serves both as the mutex for the stop flags and as the monitor that BackgroundTask waits
        /// on, which lets Stop's Pulse cut a polling wait short.
        /// </summary>
        private readonly object _stopLock = new object();
        private static Timer _monitorTimer;
        public bool Stopping {
            get {
                lock (_stopLock) {
                    return _stopping;
                }
            }
        }
        public bool Stopped {
            get {
                lock (_stopLock) {
                    return _stopped;
                }
            }
        }

        public CloudStorageUploader() {
            ServiceName = "CloudStorageUploader";
        }

        /// <summary>
        /// Logging is configured before Run so that a failure while the service runs can reach
        /// LogManager.LogFatalError, which writes to the library log and the Windows event log.
        /// </summary>
        public static void Main(string[] args) {
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration {
                EnableExtendedLogging = MeldaRix.Libraries.StorageCenter.Configuration.EnableExtendedLogging,
                LogFilesPath = MeldaRix.Libraries.StorageCenter.Configuration.LogFile
            });
            try {
                Run(new CloudStorageUploader());
            }
            catch (Exception e) {
                LogManager.LogFatalError(e.ToString());
            }
        }

        /// <summary>
        /// The status check runs once right away so the registry value is current at start; after
        /// that the timer repeats it every MonitoringIntervalInMS on a thread-pool thread.
        /// </summary>
        protected override void InitializeService() {
            MonitorCloudStatusNow();
            _monitorTimer = new Timer(Configuration.MonitoringIntervalInMS);
            _monitorTimer.Elapsed += OnMonitorTimerEvent;
            _monitorTimer.Enabled = true;
            base.InitializeService();
            Log("InitializeService() called");
        }
        /// <summary>
        /// Computes one status line and stores it in the CloudSvcStatus registry value as "status
        /// (Last attempt at HH:mm:ss tt)". The possible statuses are: not configured, credentials
        /// missing, OK, health check failed with the given credentials, or an exception during the
        /// check. Unlike CheckIfEnabled, this only requires an account name and a secret key, not a
        /// container name. The outer catch keeps any registry or configuration exception from
        /// escaping the timer handler.
        /// </summary>
        private void MonitorCloudStatusNow() {
            var CloudStorageStatus = string.Empty;
            try {
                // The value is cleared first, so an exception before the final write leaves it
                // empty rather than showing the previous status.
                OnPremise.setRegistryValue("CloudSvcStatus", "");
                if (!OnPremise.IsCloudStorageEnabled())
                    CloudStorageStatus = "Cloud based object Storage Not Configured";
                else {
                    var cloudStorageConfig = StorageConfig.GetSource();
                    if (string.IsNullOrEmpty(cloudStorageConfig.GetAccountName()) ||
                        string.IsNullOrEmpty(cloudStorageConfig.GetSecretKey()))
                        CloudStorageStatus = $"{OnPremise.GetStorageProviderType()} based object storage is enabled but credentials are NOT set";
                    else
                        try {
                            var cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider();
                            // A null provider counts as a failed health check, the same as
                            // CheckClientHealth returning false.
                            if (cloudStorageProvider != null &&
                                cloudStorageProvider.CheckClientHealth(StorageConfig
                                        .GetSource()
                                        .GetContainerName())
                                    .ExecuteSync<bool>()) {
                                CloudStorageStatus = "OK";
                            }
                            else {
                                CloudStorageStatus = $"{OnPremise.GetStorageProviderType()} based object storage is facing some issues with given credentials";
                                LogError($"Failed with result: {CloudStorageStatus}");
                            }
                        }
                        catch (Exception e) {
                            CloudStorageStatus = $"{OnPremise.GetStorageProviderType()} based object storage is facing some issues";
                            LogError($"Monitoring Cloud Status: Failed with result: {CloudStorageStatus}, exception: {e.Message}");
                        }
                }
                // HH is the 24-hour clock and tt the AM/PM designator, so 2:05:09 in the afternoon
                // reads "14:05:09 PM".
                var statusLine = "Last attempt at " + DateTime.Now.ToString("HH:mm:ss tt");
                OnPremise.setRegistryValue("CloudSvcStatus", $"{CloudStorageStatus} ({statusLine})");
                LogDebug($"Monitoring Cloud Status: {CloudStorageStatus}");
            } catch (Exception e) {
                LogError($"Exception during Monitoring CloudStorageUploaderStatus. Exception: {e.Message}");
            }
        }
        private void OnMonitorTimerEvent(object sender, ElapsedEventArgs e) {
            MonitorCloudStatusNow();
        }
        /// <summary>
        /// _isOkayToRun is cleared before Stop, so a loop pass that has already tested Stopping
        /// still skips ProcessQueue.
        /// </summary>
        protected override void ShutdownService() {
            _isOkayToRun = false;
            Stop();
        }

        /// <summary>
        /// The timer is stopped and disposed first, so no further status checks start. Pulse wakes
        /// one thread waiting on _stopLock, so BackgroundTask's Monitor.Wait returns before the
        /// polling interval ends and sees Stopping as true.
        /// </summary>
        public void Stop() {
            if (_monitorTimer != null) {
                _monitorTimer.Stop();
                _monitorTimer.Dispose();
            }
            lock (_stopLock) {
                _stopping = true;
                Monitor.Pulse(_stopLock);
            }
        }

        private void SetStopped() {
            lock (_stopLock) {
                _stopped = true;
            }
        }

        /// <summary>
        /// Unlike the monitor, this also requires a container name. It returns false instead of
        /// throwing, and the caller then waits one polling interval and tries again.
        /// </summary>
        private bool CheckIfEnabled() {
            if (!OnPremise.IsCloudStorageEnabled()) {
                LogDebug("Cloud is disabled");
                return false;
            }
            var cloudStorageConfig = StorageConfig.GetSource();
            if (string.IsNullOrEmpty(cloudStorageConfig.GetAccountName()) || 
                string.IsNullOrEmpty(cloudStorageConfig.GetSecretKey()) ||
                string.IsNullOrEmpty(cloudStorageConfig.GetContainerName())) {
                LogError("Cloud information is missing");
                return false;
            }
            return true;
        }

        // Look for Upload Queue
        private bool InstallQueueIfNecessary() {
            // Asks the queue service for uploadQid with "getqueue". An error flag in the response
            // returns false at once. If the parsed value is not a Queue, it creates one named
            // "CloudUploadQueue" of type "upload". It returns true when the queue was found or its
            // creation reported no error. Any exception returns false, and BackgroundTask retries
            // after a polling interval.
            const string func = "getqueue";
            string sQResponse = string.Empty, status = string.Empty;
            try {
                sQResponse = QueueSvcHelpers.sendQSvcRequest(func, uploadQid);
                if (SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(sQResponse).Error) {
                    LogError("Unable to get queue data. StorageCenter might not be configured.");
                    return false;
                }

                if (!(QueueSvcHelpers.GetValuesFromJSON(sQResponse, func, uploadQid, out status) is Queue)) {
                    sQResponse = string.Empty;
                    status = string.Empty;
                    sQResponse = QueueSvcHelpers.sendQSvcRequest("createQueue", uploadQid, null,
                        "CloudUploadQueue", "upload");
                    if (SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(sQResponse).Error) {
                        LogError(
                            "Failed to create upload queue {0}; error message = {1}; response = {2}. SZ might not be configured",
                            uploadQid, SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(sQResponse).ErrorMessage, sQResponse);
                        return false;
                    }
                }
            } catch (Exception e) {
                LogError($"Exception during InstallQueue: {e.Message} ");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has two nested loops. The outer loop holds back until cloud storage is enabled and the
        /// queue is installed, waiting one PollingIntervalInMS (or less if Stop pulses) after each
        /// failure. Once the inner loop is reached, enablement is not checked again, and only
        /// Stopping ends it. An exception anywhere ends the whole task after it is logged.
        /// </summary>
        protected override void BackgroundTask() {
            if (Configuration.AttachDebugger) {
                Debugger.Launch();
            }
            try {
                uploadQid = Configuration.UploadQueueID;

                // An empty id ends the task before any polling starts, so the service runs without
                // processing anything.
                if (string.IsNullOrEmpty(uploadQid)) {
                    LogError("Upload queue id is null or empty. Exiting...");
                    return;
                }
                while (!Stopping) {
                    if (!CheckIfEnabled()) {
                        // Monitor.Wait releases _stopLock while waiting, which lets Stop take the
                        // lock and pulse.
                        lock (_stopLock) {
                            Monitor.Wait(_stopLock, Configuration.PollingIntervalInMS);
                        }
                        continue;
                    }
                    if (!IsQueueInstalled) {
                        if (!InstallQueueIfNecessary()) {
                            lock (_stopLock) {
                                Monitor.Wait(_stopLock, Configuration.PollingIntervalInMS);
                            }
                            continue;
                        }
                        IsQueueInstalled = true;
                    }

                    while (!Stopping) {
                        LogDebug("StorageLocation is {0}",
                            OnPremise.getRegistryValue("StorageLocation"));
                        var successInGettingConfig = true;
                        try {
                            // The batch list and the storage configuration are refreshed on every
                            // pass. GetFileToUpload reads StorageLocation from localSCConfig, so a
                            // pass whose configuration read failed skips processing.
                            uploadQItems = new List<SFQItem>();
                            localSCConfig = QueueSvcHelpers.GetSCConfigfromReg();
                        }
                        catch (Exception e) {
                            successInGettingConfig = false;
                            LogDebug("Unable to get SC config. Might be in some intermediate state. Exception: {0}", e.Message);
                        }

                        if (_isOkayToRun && successInGettingConfig) {
                            ProcessQueue();
                        }

                        lock (_stopLock) {
                            Monitor.Wait(_stopLock, Configuration.PollingIntervalInMS);
                        }
                    }
                }
            }
            catch (Exception ex) {
                LogError("Exception during the BackgroundTask: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches up to BatchSize items with getQItems and runs two Parallel.For passes, each
        /// limited to MaxNumberOfThreads. The first pass (retry mode off) uploads items that have
        /// no error code. Items that end up confirmed in the cloud are removed from uploadQItems.
        /// The second pass takes what remains in retry mode, which handles error-state items and
        /// returns at once for clean ones. For example, with 10 items fetched, 7 uploaded and
        /// removed, the second pass runs over a fresh copy of the other 3.
        /// </summary>
        private void ProcessQueue() {
            try {
                int batchSize = Configuration.BatchSize;
                LogDebug
                    ("--- Began processing queue (batchSize:{0})", batchSize);
                var options = new ParallelOptions() {
                    MaxDegreeOfParallelism = Configuration.MaxNumberOfThreads
                };
                var status = string.Empty;
                var sQResponse = QueueSvcHelpers.sendQSvcRequest("getQItems", uploadQid,
                    null, null, null, batchSize);
                uploadQItems = QueueSvcHelpers.GetValuesFromJSON(sQResponse, "getQItems", null, out status)
                    as List<SFQItem>;
                if (uploadQItems == null || uploadQItems.Count < 1) {
                    if (Configuration.LogEmptyQueueStatus)
                        Log("No items in upload queue");
                    return;
                }

                LogDebug(
                    "-- Got {0} files. First process all items which are not tried before",
                    uploadQItems.Count);
                // The passes iterate over a copy, because workers remove entries from uploadQItems
                // while Parallel.For is still indexing.
                List<SFQItem> itemList = new List<SFQItem>(uploadQItems);
                Parallel.For(0, itemList.Count, options, i => {
                    ProcessQueueItem(itemList[i], false);
                });

                LogDebug("-- Done Processing items that are not tried before - Remaining: {0}", uploadQItems.Count);
                if (uploadQItems.Count > 0) {
                    LogDebug("-- Now process all items which have been tried before");
                    // If nothing was removed, the copy still holds exactly the remaining items, so
                    // it is reused.
                    if (itemList.Count != uploadQItems.Count)
                        itemList = new List<SFQItem>(uploadQItems);
                    Parallel.For(0, itemList.Count, options, i => {
                        ProcessQueueItem(itemList[i], true);
                    });
                }
                uploadQItems.Clear();
                LogDebug(
                    "--- Finished processing queue (batchSize:{0})", batchSize);
            }
            catch (Exception ex) {
                LogError("Unhandled Exception in ProcessQueue(): {0}", ex);
            }
        }

        /// <summary>
        /// Locks one queue item, uploads its file(s) and lets the finally block choose the
        /// follow-up request from errorType. In the first pass, an item already in an error state
        /// is not uploaded. Its own code becomes errorType, so the finally block normally sends it
        /// back with an unlock. In the retry pass, such an item is re-read before being locked, and
        /// clean items are left alone. The lock comes from an updateQItem request followed by a
        /// getQItem re-read that must show the lock owned by this StorageCenterID.
        /// </summary>
        public void ProcessQueueItem(SFQItem sfq,
            bool isFailedRetryMode) {
            UploadError errorType = UploadError.NoError;
            var status = string.Empty;
            var scID = OnPremise.getRegistryValue("StorageCenterID");
            SFQItem lockedQItem = null;
            bool unlockQItemIfNecessary = true;
            string filename = string.Empty;
            string fileId = string.Empty;
            string filepath = string.Empty;
            string bucket = string.Empty;

            LogDebug("QItem id:{0} Item blob:{1} Item error:{2}", sfq.QItemID,
                string.Join("|", sfq.ItemBlob), sfq.ErrorCode);
            try {
                UploadError sfqErrorCode = UploadError.NoError;
                // An ErrorCode that fails to parse also counts as an error state; the next branch
                // turns a parsed NoError into Unknown so a real error type is recorded.
                if (!Enum.TryParse(sfq.ErrorCode, out sfqErrorCode) || sfqErrorCode != UploadError.NoError) {
                    if (!isFailedRetryMode) {
                        LogDebug("ERROR: Item is in error state. Skipping.... (ErrorCode = {0})", sfq.ErrorCode);
                        errorType = sfqErrorCode == UploadError.NoError ? UploadError.Unknown : sfqErrorCode;
                        return;
                    }

                    var retrieved = QueueSvcHelpers.GetValuesFromJSON(
                        QueueSvcHelpers.sendQSvcRequest("getQItem", uploadQid, sfq),
                        "getQItem", null, out status) as SFQItem;
                    if (retrieved == null) {
                        LogError("Second attempt to retrieve item {0} from queue failed with message: {1}",
                            sfq.QItemID, status);
                        errorType = UploadError.Unknown;
                        return;
                    }
                    sfq = retrieved;
                }
                else {
                    // A clean item belongs only to the first pass. In retry mode the method
                    // returns with unlockQItemIfNecessary false, so the finally block sends
                    // nothing for it.
                    unlockQItemIfNecessary = !isFailedRetryMode;
                    if (isFailedRetryMode)
                        return;
                }

                // The updateQItem request is what takes the lock; the re-read below confirms who
                // owns it before any upload starts.
                var lockResult = QueueSvcHelpers.GetValuesFromJSON(
                    QueueSvcHelpers.sendQSvcRequest("updateQItem", uploadQid, sfq), 
                    "updateQItem", null, out status) as QueueSvcResponse;
                if (lockResult == null || lockResult.error) {
                    Log("Failed to lock qitem {0}. Error:{1}", sfq.QItemID, status);
                    errorType = UploadError.FailedToLockItem;
                    return;
                }
                try {
                    lockedQItem = QueueSvcHelpers.GetValuesFromJSON(
                        QueueSvcHelpers.sendQSvcRequest("getQItem", uploadQid, sfq),
                        "getQItem", null, out status) as SFQItem;
                    if (lockedQItem == null) {
                        throw new NullReferenceException("lockedQItem returned as null");
                    }
                }
                catch (Exception e) {
                    LogError(" Exception thrown while getting locked QItem: {0}, Message: {1} Stack: {2}", sfq.QItemID, e.Message, e.StackTrace);
                    errorType = UploadError.FailedToGetLockedItem;
                    return;
                }
                if (!lockedQItem.IsLockedBy(scID)) {
                    Log("Couldn't get the lock qitem {0}", lockedQItem.QItemID);
                    errorType = UploadError.FailedToLockItem;
                    return;
                }

                if (unlockQItemIfNecessary) {
                    bool deleteAfterUpload = Configuration.DeleteAfterUpload;
                    // The file name, id, relative path and bucket all come from the locked copy's
                    // item blob; filepath is also what the finally block later checks in the
                    // cloud.
                    filename = lockedQItem.GetFromItemBlob("filename");
                    fileId = lockedQItem.GetFromItemBlob("fileid");
                    filepath = lockedQItem.GetFromItemBlob("filepath");
                    bucket = lockedQItem.GetFromItemBlob("bucket");

                    var cloudStorageConfig = StorageConfig.GetSource();
                    var containerName = cloudStorageConfig.GetContainerName();

                    // Parts are found and uploaded in order, and the first missing or failed part
                    // ends the item. Parts already uploaded stay in the cloud, and errorType
                    // becomes FailedToGetFile or FailedSave.
                    if (SplitFileName.IsMultiPartFilename(filepath)) {
                        var multiPartPaths = SplitFileName.GetMultiPartFilePaths(filepath);
                        foreach (var splitFilePath in multiPartPaths) {
                            DeferredUploadFile deferredUploadFile = GetFileToUpload(filename, fileId, splitFilePath, bucket);
                            if (deferredUploadFile == null) {
                                LogError("ERROR: Failed to get DeferredUploadFile object ({0}, {1}, {2}, {3})", filename,
                                    fileId, filepath, bucket);
                                errorType = UploadError.FailedToGetFile;
                                return;
                            }
                            if (!UploadDeferredFile(deferredUploadFile, containerName, deleteAfterUpload)) {
                                errorType = UploadError.FailedSave;
                                return;
                            }
                        }
                    }
                    else {
                        DeferredUploadFile deferredUploadFile = GetFileToUpload(filename, fileId, filepath, bucket);
                        if (deferredUploadFile == null) {
                            LogError("ERROR: Failed to get DeferredUploadFile object ({0}, {1}, {2}, {3})", filename,
                                fileId, filepath, bucket);
                            errorType = UploadError.FailedToGetFile;
                            return;
                        }
                        if (!UploadDeferredFile(deferredUploadFile, containerName, deleteAfterUpload)) {
                            errorType = UploadError.FailedSave;
                            return;
                        }
                    }
                }
            } catch (Exception exp) {
                LogError("Exception: \n{0} \n{1}", exp.Message, exp.StackTrace);
                errorType = UploadError.FailedUploadProcess;
            } finally {
                // NoError and FailedToGetFile both lead to a cloud check: the item is deleted if
                // its file is there, otherwise unlocked. FailedToLockItem sends nothing. Any other
                // error unlocks the item and writes errorType into ErrorCode, except Unknown,
                // which keeps the existing code.
                if (unlockQItemIfNecessary) {
                    if (errorType == UploadError.NoError)
                    {
                        DeleteQItemIfExistsInCloud(lockedQItem, sfq, filepath, errorType);
                    } else if (errorType == UploadError.FailedToGetFile) {
                        LogError("Failed to find file in cache. Trying to remove QItem ID {0}", lockedQItem?.QItemID);
                        DeleteQItemIfExistsInCloud(lockedQItem, sfq, filepath, errorType);
                    } else if (errorType != UploadError.FailedToLockItem) {
                        var itemToUpdate = lockedQItem ?? sfq;
                        if (errorType != UploadError.Unknown)
                            itemToUpdate.ErrorCode = errorType.ToString();
                        Log("Update Failed QItem ID: {0} Error: {1} {2}", itemToUpdate.QItemID, errorType, itemToUpdate.ErrorCode);
                        QueueSvcHelpers.sendQSvcRequest("updateQItem", uploadQid, itemToUpdate, null, "unlock");
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the queue item and removes it from the shared batch only when every part of the
        /// file is found in the cloud. That removal keeps the item out of ProcessQueue's second
        /// pass. Otherwise the item is unlocked, so a later pass can try it again.
        /// </summary>
        private void DeleteQItemIfExistsInCloud(SFQItem lockedQItem, SFQItem sfq, string filepath, UploadError errorType) {
            if (ExistsInCloud(filepath)) {
                Log("Trying to remove QItem ID {0}", lockedQItem.QItemID);
                QueueSvcHelpers.sendQSvcRequest("deleteQItem", uploadQid, lockedQItem);
                lock (uploadQItems) {
                    uploadQItems.Remove(sfq);
                }
            } else {
                Log("File doesn't exist in Cloud. Instead of remove, Unlock QItem ID:{0} Error:{1} {2}", lockedQItem.QItemID,
                    errorType, lockedQItem.ErrorCode);
                QueueSvcHelpers.sendQSvcRequest("updateQItem", uploadQid, lockedQItem, null, "unlock");
            }
        }

        /// <summary>
        /// Turns backslashes into forward slashes to form the blob name, so "acct\file.dat" is
        /// looked up as "acct/file.dat". An empty path or any exception yields false, which makes
        /// the caller unlock the item instead of deleting it.
        /// </summary>
        private bool ExistsInCloud(string filepath) {
            if (string.IsNullOrEmpty(filepath)) {
                LogError("CloudStorageUploader.ExistsInCloud: filepath is empty");
                return false;
            }
            try {
                if (SplitFileName.IsMultiPartFilename(filepath)) {
                    foreach (var multiPartFilepath in SplitFileName.GetMultiPartFilePaths(filepath)) {
                        if (!ExistsWithExtCheck(multiPartFilepath.Replace("\\", "/")))
                            return false;
                    }
                    return true;
                }
                return ExistsWithExtCheck(filepath.Replace("\\", "/"));
            }
            catch (Exception e) {
                LogError("Failed to check if file exists in cloud. Exception:{0}", e);
                return false;
            }
        }

        /// <summary>
        /// Tries the plain name, then the ".aenc" name, then the ".s3enc" name. The || stops at the
        /// first match, so one to three requests go out, through a newly created provider on each
        /// call.
        /// </summary>
        private bool ExistsWithExtCheck(string blobName) {
            var CloudContainerName = StorageConfig.GetSource().GetContainerName();
            var cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider();
            return cloudStorageProvider.FileExists(CloudContainerName, blobName).ExecuteSync<bool>() ||
                   cloudStorageProvider.FileExists(CloudContainerName, blobName + ".aenc").ExecuteSync<bool>() ||
                   cloudStorageProvider.FileExists(CloudContainerName, blobName + ".s3enc").ExecuteSync<bool>();
        }
        /// <summary>
        /// The logged name is built from BasePath with its backslashes removed, the container and
        /// the redacted object key. After a successful upload with deleteAfterUpload set, the local
        /// file is deleted only if ExistsWithExtCheck finds the object. Delete failures are logged
        /// and do not change the return value, which reflects the upload alone.
        /// </summary>
        private bool UploadDeferredFile(DeferredUploadFile file,
                string cloudContainer,
                bool deleteAfterUpload) {
            if (file == null) {
                LogError("DeferredFile for upload is null");
                return false;
            }
            string filename = $"//{file.BasePath.Replace("\\", "")}/{cloudContainer}/{RedactEncryptionKeyFromFilePath(file.ObjectKey)}";
            Log($"UPLOADING: {filename} ({file.FileSize} bytes)");
            bool success = UploadToCloudStorage(file, cloudContainer);
            if (success) {
                Log(" FILE SAVED: {0}", filename);
                if (deleteAfterUpload) {
                    LogDebug("Checking if file is present in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                    if (ExistsWithExtCheck(file.ObjectKey)) {
                        LogDebug("File is found in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                        try {
                            DeleteWithRetry(file.FilePath);
                            LogDebug("DELETED File in cache: {0}",
                                file.FilePath);
                        }
                        catch (Exception e) {
                            LogError("Failed to delete file {0} with exception: {1}", file.FilePath, e);
                        }
                    }
                    else {
                        LogDebug("File is not found in the storage: {0}", RedactEncryptionKeyFromFilePath(file.ObjectKey));
                    }
                }
            }
            else {
                LogError("ERROR: File failed to save: {0}", filename);
            }

            return success;
        }
        /// <summary>
        /// Only IOException is retried; any other exception propagates on the first attempt. After
        /// the n-th failure it sleeps 2^n × 5 seconds: 10, 20, 40, 80 and 160 seconds. The sixth
        /// failure (retries 6 &gt; 5) rethrows, after six attempts and 310 seconds of blocking the
        /// calling parallel worker.
        /// </summary>
        private void DeleteWithRetry(string filePath, int maxRetries = 5) {
            int retries = 0;
            while (true) {
                try {
                    LogDebug("Trying to delete File in cache: {0}", filePath);
                    File.Delete(filePath);
                    break;
                }
                catch (IOException e) {
                    LogError("IO Exception from Delete File:{0} RetryCount:{1} Exception:{2}", filePath, retries, e);
                    retries++;
                    if (retries > maxRetries)
                        throw;
                }

                // Apply exponential backoff based on the number of retries
                var delay = TimeSpan.FromSeconds(Math.Pow(2, retries) * 5);
                LogDebug("Retrying in {0}", delay);
                Thread.Sleep(delay);
            }
        }
        /// <summary>
        /// The object key gets ".aenc" or ".s3enc" when the local path contains that text anywhere,
        /// so the stored name matches one of the suffix variants ExistsWithExtCheck tries. Any
        /// exception is logged and returns false.
        /// </summary>
        private static bool UploadToCloudStorage(DeferredUploadFile file,
            string cloudContainerName) {
            try {
                string objectKey = file.ObjectKey;
                if (file.FilePath.Contains(".aenc"))
                    objectKey += ".aenc";
                else if (file.FilePath.Contains(".s3enc"))
                    objectKey += ".s3enc";

                var fileUploadRequest = new FileUploadRequest {
                    FilePath = file.FilePath,
                    BucketName = cloudContainerName,
                    Key = objectKey
                };
                var cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider();
                LogDebug("Uploading file from {0}", fileUploadRequest.FilePath);
                cloudStorageProvider.UploadFile(fileUploadRequest).ExecuteSync();
                return true;
            } catch (Exception e) {
                LogError("UploadToCloudStorage() Exception: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Takes the text before the first backslash of filepath as the account id and the rest as
        /// the file name, with '-' replaced by '_'. For example, StorageLocation "D:\SC", bucket
        /// "b1" and filepath "acct\a-b.dat" give "D:\SC\persistentstorage\b1\acct\a_b.dat". If that
        /// file is missing, the ".aenc" and then ".s3enc" variants are tried. Finding none returns
        /// null, which ProcessQueueItem records as FailedToGetFile.
        /// </summary>
        private static DeferredUploadFile GetFileToUpload(string filename, string fileid,
            string filepath, string bucket) {
            string sfRootDir = localSCConfig.StorageLocation;
            int slashIndex1 = filepath.IndexOf("\\");
            string fileName = filepath.Substring(slashIndex1+1).Replace('-', '_');
            string accountId = filepath.Substring(0,slashIndex1);
            string basepath;
            string path;
            bool isEncrypted = false;
            // The separator is added only when StorageLocation lacks a trailing backslash, so the
            // path never gets a doubled one.
            if (sfRootDir.EndsWith("\\"))
                path = "{0}persistentstorage\\{1}\\{2}\\{3}";
            else
                path = "{0}\\persistentstorage\\{1}\\{2}\\{3}";
            basepath = string.Format(path, sfRootDir, bucket, accountId, fileName);
            if (!File.Exists(basepath)) {
                if (File.Exists(basepath + ".aenc")) {
                    isEncrypted = true;
                    fileName = fileName + ".aenc";
                    basepath = basepath + ".aenc";
                }
                else if (File.Exists(basepath + ".s3enc")) {
                    isEncrypted = true;
                    fileName = fileName + ".s3enc";
                    basepath = basepath + ".s3enc";
                }
                else
                    return null;
            }
            // The object is built from four pipe-separated fields: the local path, filepath with
            // forward slashes, the file name and the bucket. FileSize is taken from whichever
            // local variant was found.
            var deferredFile = DeferredUploadFile.FromString(basepath + "|" + filepath.Replace("\\", "/") + "|" +
                                                     fileName + "|" + bucket);
            if (deferredFile != null) {
                deferredFile.IsEncrypted = isEncrypted;
                deferredFile.FileSize = new FileInfo(basepath).Length;
            }
            return deferredFile;
        }

        /// <summary>
        /// Keeps everything up to the first '*' and masks the rest for logging, so "acct/a.dat*abc"
        /// becomes "acct/a.dat*XXXXXXXX"; a key without '*' is returned unchanged.
        /// </summary>
        private static string RedactEncryptionKeyFromFilePath(string objectKey) {
            var filename = objectKey;
            if (filename.IndexOf("*") > -1) {
                filename = filename.Substring(0, filename.IndexOf("*"));
                filename = $"{filename}*XXXXXXXX";
            }
            return filename;
        }
    }
}
