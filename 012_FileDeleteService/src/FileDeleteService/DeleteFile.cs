/*
 * Drains a remote delete queue and removes each listed file from cloud storage and from the local
 * persistent-storage cache, then runs housekeeping over temporary folders and cached copies.
 * StartDeletion loads the storage configuration, fetches batches of queue items into a shared list
 * and calls ProcessQueueItems until a batch yields no completed deletion. Each item is locked
 * through the queue service, its lock is read back and checked, the cloud object or chunks are
 * deleted, then the local file, and finally the queue entry is removed or unlocked. Local paths
 * come from FileCleaner.SCConfig, so it must be loaded before any deletion or cleanup runs.
 */
using Cleanup;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageInterfaces.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SFQItem = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.SFQItem;

namespace FileDeleteService
{
    /// <summary>
    /// Instance state is a batch list and a cloud provider, so one instance should serve one
    /// deletion run at a time.
    /// </summary>
    class DeleteFile
    {
        /// <summary>
        /// Sent as the second argument of every sendQSvcRequest call in this class.
        /// </summary>
        private const string QueueSvcDllId = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";

        /// <summary>
        /// Filled by StartDeletion from each getQItems response and emptied item by item by
        /// ProcessQueueItems.
        /// </summary>
        List<SFQItem> deleteQItems;
        /// <summary>
        /// Created per run in StartDeletion only when cloud storage is enabled; if creation fails
        /// it stays null, so cloud deletions in that run throw inside ProcessQueueItems' catch and
        /// the items are unlocked instead of removed.
        /// </summary>
        ICloudStorageProvider provider;

        private IEnumerable<string> _mtzBucketList;
        /// <summary>
        /// Lists the directory names directly under the persistent-storage folder, keeping the text
        /// after the last separator character; if that character is absent, LastIndexOf returns -1
        /// and the whole path is kept. Computed on first use and reset at the start of each run.
        /// </summary>
        private IEnumerable<string> MtzBucketList =>
            _mtzBucketList ??
                (_mtzBucketList = Directory.EnumerateDirectories(Path.Combine(FileCleaner.SCConfig.StorageLocation, PathSelector.PersistentStorageDirName))
                    .Select(x => x.Substring(x.LastIndexOf(PathSelector.SFPathSeparatorChar) + 1)));

        /// <summary>
        /// Runs one full deletion pass: loads configuration, loops over queue batches, then cleans
        /// temporary folders and the persistent cache. Exceptions thrown while loading the
        /// configuration escape unless their message is "Not Configured"; errors during batching
        /// and cleanup are logged and stop the rest of the pass.
        /// </summary>
        public void StartDeletion()
        {
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::StartDeletion - Enter"));

            try
            {
                if (OnPremise.IsCloudStorageEnabled())
                {
                    provider = StorageUtils.GetNewCloudStorageProvider();
                }
            }
            catch (Exception ex)
            {
                // A failed provider creation is only logged, so local deletion and queue handling
                // still run.
                provider = null;
                MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, $"Exception thrown while creating cloud client: {ex}");
            }

            bool bConfigAvailable = true;
            try
            {
                // get the storage center configuration from the registry
                FileCleaner.SCConfig = QueueSvcHelpers.GetSCConfigfromReg();
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, string.Format("FileCleaner::OnStart - Exception Occurred:{0} {1}", e.Message, e.StackTrace));

                // Only the "Not Configured" case is tolerated; in that case SCConfig keeps
                // whatever value it held before, and the null check below decides whether to
                // continue.
                if (e.Message != "Not Configured")
                {
                    // Rethrows outside any other handler, so the exception leaves StartDeletion.
                    throw;
                }
            }

            if (FileCleaner.SCConfig == null)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, string.Format("DeleteFile::StartDeletion - Could not obtain the SC Config values"));
                bConfigAvailable = false;
            }
            else
            {
                bConfigAvailable = true;
            }

            if (bConfigAvailable == true)
            {
                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::StartDeletion - Started"));

                string strResp = string.Empty;

                // Clear the _mtzBucketList so it is loaded next time.
                _mtzBucketList = null;

                try
                {
                    // Configuration.BatchSize must convert to an int; a bad value throws into the
                    // catch below and no items are processed.
                    int batchSize = Convert.ToInt32(Configuration.BatchSize);
                    bool bLoopBroken = false;

                    // Loop ends in one of three ways: a null response list, an empty batch, or a
                    // batch in which ProcessQueueItems completed nothing. Example: batch size 100,
                    // first batch of 100 all deleted returns 100, so another batch is fetched; if
                    // it is empty, the loop breaks with bLoopBroken set.
                    do
                    {
                        strResp = QueueSvcHelpers.sendQSvcRequest("getQItems", QueueSvcDllId, null, null, null, batchSize);
                        string storageLocation = string.Empty;
                        // The storage location returned through the out parameter is not used
                        // here.
                        deleteQItems = QueueSvcHelpers.GetValuesFromJSON(strResp, "getQItems", null, out storageLocation) as List<SFQItem>;

                        if (deleteQItems == null)
                        {
                            LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, "DeleteFile::StartDeletion - Error processing QueueItems Response: deleteQItems is null.");
                            bLoopBroken = true;
                            break;
                        }
                        else if (deleteQItems.Count == 0)
                        {
                            bLoopBroken = true;
                            break;
                        }
                        else
                        {
                            LogManager.WriteLog1(LogLevel.Error, LogMessageType.ApplicationInformation, string.Format("DeleteFile::StartDeletion - Batch Loop - deleteQItems.count = {0}", deleteQItems.Count));
                        }
                    }
                    while (ProcessQueueItems() != 0);

                    // Reached only when the while condition ended the loop, meaning a fetched
                    // batch had items but none were fully deleted, so fetching again would likely
                    // return the same items.
                    if (!bLoopBroken)
                    {
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, "DeleteFile::StartDeletion - Batch Loop - Could not delete any files. Breaking out of loop.");
                    }

                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::StartDeletion - Batch Loop Done"));

                    // Clean up the temp folder
                    CleanUpTempFolder();
                    CleanUpPersistentStorage(CleanupOperation.Normal);
                }
                catch (Exception e)
                {
                    MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, string.Format("DeleteFile::StartDeletion - Exception thrown {0} {1}", e.Message, e.StackTrace));
                }
            }

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::StartDeletion - Exit"));
        }

        /// <summary>
        /// Builds the cloud object key from a stored file path: splits on the path separator
        /// dropping empty segments, requires at least two segments and a last segment beginning
        /// with "fi" or "ch", then drops the first two segments and converts the rest. Example:
        /// segments [s0, s1, s2, fi12] give the key for s2 joined with fi12. With exactly two
        /// segments nothing is left after Skip(2); the caller checks for an empty key.
        /// </summary>
        private static string GetCloudBlobKey(string queueItemBlob)
        {
            if (string.IsNullOrEmpty(queueItemBlob))
            {
                throw new ArgumentNullException("queueItemBlob", "Parameter can't be null or empty");
            }

            // Parse relative path out of SFQItem.FilePath
            var subDirectories = queueItemBlob.Split(new[] { PathSelector.SFPathSeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (subDirectories.Length < 2)
            {
                throw new ArgumentException("Parameter does not have enough subdirectories in path", "queueItemBlob");
            }

            string sfFileId = subDirectories[subDirectories.Length - 1];
            if (!sfFileId.StartsWith("fi") && !sfFileId.StartsWith("ch"))
            {
                throw new ArgumentException(string.Format("File id in parameter is invalid: {0}", sfFileId), "queueItemBlob");
            }

            return PathSelector.ConvertSFFilePathToKey(SFPathUtils.CombineSFPath(subDirectories.Skip(2).ToArray()));
        }

        /// <summary>
        /// Works through deleteQItems in order, always removing the head item so the loop ends, and
        /// returns how many items completed every step and were deleted from the queue. A zero
        /// return tells StartDeletion to stop fetching batches. Each item passes through lock, lock
        /// check, cloud delete, local delete and queue removal; any failing step clears bContinue
        /// so later steps are skipped and the item is unlocked.
        /// </summary>
        public int ProcessQueueItems()
        {
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "DeleteFile::ProcessQueueItem - Enter");

            if (deleteQItems == null || deleteQItems.Count == 0)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, "ProcessQueueItem - No items");
                return 0;
            }

            // This server's identifier, compared with the lock owner recorded on each queue item.
            string registryID = OnPremise.getRegistryValue("StorageCenterID", null);
            SFQItem lockedQItem = null;
            int nTotalProcessed = 0;

            while (deleteQItems.Count > 0)
            {
                bool bContinue = true;

                // Always takes the head; the Remove at the bottom of the loop is what advances to
                // the next item.
                SFQItem sfq = deleteQItems.First();
                lockedQItem = null;

                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem " + sfq.QItemID);

                try
                {
                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem " + sfq.QItemID + " -  calling Update");
                    // Asks the queue service to update the item; an empty response is treated as a
                    // failed lock attempt.
                    string strResp = QueueSvcHelpers.sendQSvcRequest("updateQItem", QueueSvcDllId, sfq, null, null, 0);

                    if (string.IsNullOrEmpty(strResp))
                    {
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem - Update failed " + sfq.QItemID);
                        bContinue = false;
                    }
                    else
                    {
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem - Update passed !!! " + sfq.QItemID);
                    }
                }
                catch (Exception ex)
                {
                    // An exception here is only logged and bContinue keeps its value, so the
                    // read-back check below decides whether the item proceeds.
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, "Exception thrown while updating the QItem: " + sfq.QItemID +
                                        ", Message: " + ex.Message + " Stack: " + ex.StackTrace);
                }

                // Check that this server holds the lock on the queue item so that no other thread processes it
                if (bContinue == true)
                {
                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem - Update passed " + sfq.QItemID);

                    try
                    {
                        // read the queueitem and check if we're the owner..
                        string strResp;
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem - check if we got the lock " + sfq.QItemID);
                        // Reads the item back from the queue service, since only the stored
                        // LockServerID shows which server actually won the lock.
                        lockedQItem = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getQItem", QueueSvcDllId, sfq, null, null, 0),
                            "getQItem", null, out strResp) as SFQItem;

                        if (lockedQItem != null)
                        {
                            // Case-insensitive match of the lock owner against this server's
                            // registry identifier.
                            if (0 == string.Compare(registryID, lockedQItem.LockServerID, true))
                            {
                                // we hold the lock, check that it has not expired
                                DateTime currTime = DateTime.Now;
                                currTime = currTime.ToUniversalTime();

                                // RetryTimeStamp is parsed as ticks and compared with current UTC
                                // ticks; the lock is treated as valid while now is at or before
                                // that value. A non-numeric value throws and is caught below,
                                // which also stops the item.
                                if (currTime.Ticks <= Int64.Parse(lockedQItem.RetryTimeStamp))
                                {
                                    bContinue = true;
                                }
                                else
                                {
                                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Couldn't get the lock QItem " + lockedQItem.QItemID);
                                    bContinue = false;
                                }
                            }
                            else
                            {
                                LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Couldn't get the lock QItem " + lockedQItem.QItemID);
                                bContinue = false;
                            }
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Couldn't read the QItem");
                            bContinue = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Exception thrown while locking QItem before deleting: " + sfq.QItemID +
                                            ", Message: " + ex.Message + " Stack: " + ex.StackTrace);
                        bContinue = false;
                    }
                }

                //Delete File From Cloud Storage
                if (bContinue == true && OnPremise.IsCloudStorageEnabled())
                {
                    try
                    {
                        // Prefers the "filepath" entry of the item blob and falls back to
                        // BackUpFilePath.
                        var filePath = sfq.GetFromItemBlob("filepath") ?? sfq.BackUpFilePath;
                        // For chunked files every chunk path is derived from the full file path
                        // and deleted in turn; an exception on any chunk stops the remaining
                        // chunks and fails the item.
                        if (SplitFileName.IsMultiPartFilename(filePath))
                        {
                            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "This is a chunked file");

                            // Get individual chunks and delete them
                            var multiPartFileNames = SplitFileName.GetMultiPartFilePaths(filePath);

                            foreach (var splitFileName in multiPartFileNames)
                            {
                                DeleteFileFromCloudStorage(splitFileName);
                            }
                        }
                        else
                        {
                            DeleteFileFromCloudStorage(filePath);
                        }

                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Exception thrown while deleting the QItem from Cloud: " + sfq.QItemID +
                                             ", Message: " + ex.Message + " Stack: " + ex.StackTrace);

                        bContinue = false;
                    }
                }

                //Delete File From FileSystem
                if (bContinue == true)
                {
                    try
                    {
                        // Runs only after the cloud step succeeded or was not needed, so the local
                        // copy is never removed while the cloud delete has failed.
                        DeleteFileFromLocalStorage(sfq);
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, " Exception thrown while deleting the QItem: " + sfq.QItemID +
                                             ", Message: " + ex.Message + " Stack: " + ex.StackTrace);

                        bContinue = false;
                    }
                }

                //finaly remove the queueitem from the queueSvc DB
                if (bContinue == true)
                {
                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "removing the QItem " + sfq.QItemID + " from the Queue");
                    // Outside any try, so an exception from this request leaves ProcessQueueItems
                    // and ends the batch loop through StartDeletion's catch; otherwise the item
                    // counts as processed.
                    QueueSvcHelpers.sendQSvcRequest("deleteQItem", QueueSvcDllId, sfq, null, null, 0);
                    ++nTotalProcessed;
                }
                else
                {
                    // Unlocks using the read-back item when one was obtained, otherwise the
                    // original batch item, so a failed item is released for a later attempt.
                    var msgResp = QueueSvcHelpers.sendQSvcRequest("updateQItem", QueueSvcDllId, lockedQItem ?? sfq, null, "unlock", 0);

                    if (string.IsNullOrEmpty(msgResp))
                    {
                        LogManager.WriteLog(LogLevel.Error, LogMessageType.ApplicationInformation, "processing the QItem - Processing failed - unlock the QItem " + sfq.QItemID);
                    }
                }

                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "processing the QItem - Removing QItem " + sfq.QItemID);
                // Removed whatever the outcome, so failed items are not retried within this batch.
                deleteQItems.Remove(sfq);
            }

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "DeleteFile::ProcessQueueItem - Exit");

            return nTotalProcessed;
        }

        /// <summary>
        /// Deletes File from Cloud Storage Service
        /// </summary>
        /// <param name="filePath"></param>
        private void DeleteFileFromCloudStorage(string filePath)
        {
            string key = GetCloudBlobKey(filePath);
            // Guards against a path whose converted key is empty, for example one with only two
            // segments.
            if(string.IsNullOrEmpty(key))
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.DatabaseOperationWarning, "Path " + filePath + " resulted in empty blob key. Skipping.");
                return;
            }
            // The bucket is the container name of the configured source storage.
            DeleteObjectRequest deleteObjectRequest = new DeleteObjectRequest
            {
                BucketName = StorageConfig.GetSource().GetContainerName(),
                Key = key,
            };

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "Deleting blob/object " + deleteObjectRequest.Key + " from Cloud...");

            // Finds which stored form of the object exists: the plain key first, then the key with
            // ".aenc"; if neither exists the ".s3enc" key is used without checking, and the delete
            // call is made on it.
            if(CommonExtensions.ExecuteSync<bool>(provider.FileExists(deleteObjectRequest.BucketName, deleteObjectRequest.Key)) == false)
            {
                if(CommonExtensions.ExecuteSync<bool>(provider.FileExists(deleteObjectRequest.BucketName, $"{deleteObjectRequest.Key}.aenc")))
                {
                    deleteObjectRequest.Key = $"{deleteObjectRequest.Key}.aenc";
                }
                else
                {
                    deleteObjectRequest.Key = $"{deleteObjectRequest.Key}.s3enc";
                }
            }

            // Blocks until the provider's asynchronous delete completes; a failure throws to
            // ProcessQueueItems, which unlocks the item.
            CommonExtensions.ExecuteSync(provider.DeleteFile(deleteObjectRequest));

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, "Deleted blob/object " + deleteObjectRequest.Key + " successfully");
        }

        /// <summary>
        /// Deletes File from Local System
        /// </summary>
        /// <param name="sfq"></param>
        private void DeleteFileFromLocalStorage(SFQItem sfq)
        {
            // Builds local cache paths under StorageLocation and the persistent-storage folder,
            // mirroring the stored file path.
            string sPath = FileCleaner.SCConfig.StorageLocation;

            var filePath = sfq.GetFromItemBlob("filepath") ?? sfq.BackUpFilePath;

            // Removes the storage-provider part and any leading or trailing separators so the
            // first segment is the tenant segment used below.
            filePath = SFPathUtils.StripStorageProvider(filePath).Trim(PathSelector.SFPathSeparatorChar);

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("Deleting filePath {0}", filePath));

            if (MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant)
            {
                // In multi-tenant mode the first path segment may need to be swapped for an
                // existing tenant bucket directory before the local path is built.
                filePath = GetFilePathWithTenantBucket(filePath);
            }

            var fileNameOnly = SFPathUtils.GetFileNameFromSFPath(filePath);

            // Path of file without the file name.
            var filePathWithoutFileName = SFPathUtils.GetSFFilePathWithoutFileName(filePath);

            // Unlike the cloud step, chunk names here come from the file name alone and are then
            // rejoined with the directory part of the path.
            if (SplitFileName.IsMultiPartFilename(fileNameOnly))
            {
                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("This is a chunked file"));

                // Get individual chunks and delete them
                var multiPartFileNames = SplitFileName.GetMultiPartFilePaths(fileNameOnly);

                foreach (var splitFileName in multiPartFileNames)
                {
                    var fileToDelete = Path.Combine(sPath, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(SFPathUtils.CombineSFPath(filePathWithoutFileName, splitFileName)));

                    LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("Deleting File {0}", fileToDelete));

                    // Each chunk is deleted in whichever stored form exists; a missing chunk is
                    // logged, not treated as an error.
                    DeleteWithExtCheck(fileToDelete);
                }
            }
            else
            {

                var path = Path.Combine(sPath, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(filePath));

                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("Deleting File {0}", path));

                // Delete the file.
                DeleteWithExtCheck(path);
            }

            // If desired, check if the folder is empty and delete it as well.
            if (Configuration.DeleteEmptyFoldersAfterFileDeletion)
            {
                // Delete the directory if it is empty
                try
                {
                    // Errors are only logged, so failing to remove folders never fails the queue
                    // item.
                    DeleteEmptyFolder(filePathWithoutFileName);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationError, string.Format(" Exception thrown while deleting the QItem directory: {0}, Message: {1} Stack: {2}",
                                        sfq.QItemID, ex.Message, ex.StackTrace));
                }
            }
        }

        /// <summary>
        /// Selects which threshold-period setting CleanUpPersistentStorage uses; StartDeletion
        /// always passes Normal.
        /// </summary>
        public enum CleanupOperation
        {
            Normal=0,
            UnExpected
        }

        /// <summary>
        /// Deletes an empty folder and any child folders after it.
        /// </summary>
        /// <param name="filePathWithoutFileName">
        /// The path without the file name.
        /// It needs to be a blob store path, as provided by SFPathUtils.GetSFFilePathWithoutFileName
        /// </param>
        private static void DeleteEmptyFolder(string filePathWithoutFileName)

        {
            // The top level path is path up to and including the first \persistentstorage\data\contentDataRoot\sf\toc\ + (account id) + \ + (an intermediate folder) = part of the path that is below the tenant bucket.
            // We don't want to allow for the top level folder to be deleted if it is either /sf or the contentDataRoot
            // as that would result in it attempting to delete /fs/toc ./files or the tenant bucket.

            // Determine the number of folders to leave untouched, then calculate the index of the first slash leading up to it

            var filePath = filePathWithoutFileName.Trim(PathSelector.SFPathSeparatorChar);
            // The second IndexOf finds the separator after the first two segments, which are kept
            // as the untouchable parent. Example: "t/a/b/c" gives parent "t/a" and remainder
            // "b/c"; the loop tries "b/c" then "b". A path of two segments or fewer yields -1 and
            // nothing is deleted.
            var separatorCharIndex = filePath.IndexOf(PathSelector.SFPathSeparatorChar);
            separatorCharIndex = filePath.IndexOf(PathSelector.SFPathSeparatorChar, separatorCharIndex + 1);
            if (separatorCharIndex >= 0)
            {
                // do not touch the folders up to the PersistentStorageDirName/contentDataRoot folder.
                var parentFolder = Path.Combine(FileCleaner.SCConfig.StorageLocation, PathSelector.PersistentStorageDirName, filePath.Substring(0, separatorCharIndex));
                filePath = filePath.Substring(separatorCharIndex + 1);
                while (filePath.Length > 0)
                {
                    var fullFilePath = Path.Combine(parentFolder, filePath);
                    // A directory that does not exist is skipped and the walk moves on to its
                    // parent.
                    if (Directory.Exists(fullFilePath))
                    {
                        // Stops at the first folder that is not empty or could not be deleted,
                        // since its ancestors cannot be empty either.
                        if (!DeleteFolderIfEmpty(fullFilePath))
                        {
                            // Stopping the deletion process when encounters non-empty folder.
                            break;
                        }
                    }

                    // Shortens the remainder by its last segment, moving one level up; with no
                    // separator left the remainder becomes empty and the loop ends.
                    var lastIndexOfSeparator = filePath.LastIndexOf(PathSelector.SFPathSeparatorChar);
                    if (lastIndexOfSeparator >= 0)
                    {
                        filePath = filePath.Substring(0, lastIndexOfSeparator);
                    }
                    else
                    {
                        filePath = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the first path segment, treated as the default tenant, to whichever tenant bucket
        /// directory holds the file's local folder. Example: "t1/x/fi1" with buckets [b1, b2]
        /// checks the folder with t1 replaced by b1, then b2, and returns e.g. "b1/x/fi1" for the
        /// first that exists; otherwise the path is returned unchanged. A path with no separator
        /// makes Substring throw, and the caller fails the item.
        /// </summary>
        private string GetFilePathWithTenantBucket(string filePath)
        {
            var tidx = filePath.IndexOf(PathSelector.SFPathSeparatorChar);
            var defaultTenant = filePath.Substring(0, tidx);
            var dirPath = Path.GetDirectoryName(Path.Combine(FileCleaner.SCConfig.StorageLocation, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(filePath)));
            // Path.GetDirectoryName returns null or empty for a root path, so the original path is
            // used instead.
            if (string.IsNullOrEmpty(dirPath))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationWarning, string.Format("GetFilePathWithTenantBucket: Failed to GetDirectoryName {0}", filePath));
                return filePath;
            }

            foreach (var bucket in MtzBucketList)
            {
                // Replace swaps every occurrence of the tenant text in the local directory path,
                // not only the first segment.
                var bucketDirPath = dirPath.Replace(defaultTenant, bucket);

                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("GetFilePathWithTenantBucket: dirPath: {0}", bucketDirPath));

                if (Directory.Exists(bucketDirPath))
                {
                    return filePath.Replace(defaultTenant, bucket);
                }
            }

            LogManager.WriteLog(LogLevel.Error, LogMessageType.DatabaseOperationWarning, string.Format("GetFilePathWithTenantBucket: Tenant bucket not found - returning original path: {0}", filePath));
            return filePath;
        }

        /// <summary>
        /// Deletes at most one file, checking the ".aenc" form, then ".s3enc", then the plain name,
        /// matching the order used for cloud keys; a missing file is only logged.
        /// </summary>
        private static void DeleteWithExtCheck(string filePath)
        {
            // check for .aenc extension & delete
            if (File.Exists(filePath + ".aenc"))
            {
                File.Delete(filePath + ".aenc");
            }
            // If that doesn't exist, check for .s3enc extension & delete
            else if (File.Exists(filePath + ".s3enc"))
            {
                File.Delete(filePath + ".s3enc");
            }
            // If that doesn't exist, check for normal extension & delete
            else if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            else
            {
                
                LogManager.WriteLog(LogLevel.Info, LogMessageType.DatabaseOperationWarning, $"DeleteWithExtCheck: {filePath} does not exist");
            }
        }

        /// <summary>
        /// Runs the Cleanup tool once per temporary area under StorageLocation, each with a
        /// directory, a mode of folders, files or filetree, and an age threshold. Calls run one
        /// after another, so an exception stops the rest and propagates to StartDeletion. TimeSpan
        /// values are passed in their standard text form, e.g. "18:00:00" or "1.00:00:00".
        /// </summary>
        private static void CleanUpTempFolder()
        {
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::CleanUpTempFolder - Enter"));
            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, $"DeleteFile::CleanUpTempFolder. Minimum age for files to be deleted in 'files' folder: {Configuration.MinDeletionAge}");

            // delete folders under the "files" folder under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "files"), "-m", "folders", "-t", Configuration.MinDeletionAge.ToString() }));

            // delete token files older than 18 hours under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "tokens"), "-m", "files", "-t", TimeSpan.FromHours(18).ToString() })); // 18 hours

            // delete test token files older than 18 hours under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "testtokens"), "-m", "files", "-t", TimeSpan.FromHours(18).ToString() }));

            // delete neatupload temp files older than a day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "neatupload-tmp"), "-m", "files", "-t", TimeSpan.FromDays(1).ToString() })); // 1 day

            // delete split temp files older than 6 hours under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "splittemp"), "-m", "files", "-t", TimeSpan.FromHours(6).ToString() })); // 6 hours

            // delete saved zip files older than MinZipDeletionAge under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "savedzips"), "-m", "files", "-t", Configuration.MinZipDeletionAge.ToString() }));

            // delete resumable upload files older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "resumableuploads"), "-m", "files", "-t", TimeSpan.FromDays(1).ToString() })); // 1 day

            // delete thumbtemp/thumblocalcache files older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "thumbtemp"), "-m", "files", "-t", TimeSpan.FromDays(1).ToString() })); // 1 day

            // delete sfundebug files older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[6] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "sfundebug"), "-m", "files", "-t", TimeSpan.FromDays(1).ToString() })); // 1 day

            // delete thumb-tempdir folders older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "thumb-tempdir"), "-m", "folders", "-t", TimeSpan.FromDays(1).ToString(), "-q" })); // 1 day

            // delete thumb-localcachedir folders older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "thumb-localcachedir"), "-m", "folders", "-t", TimeSpan.FromDays(1).ToString(), "-q" }));

            // delete thumb-tempdir filetrees older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "thumb-tempdir"), "-m", "filetree", "-t", TimeSpan.FromDays(1).ToString(), "-q" }));

            // delete thumb-localcachedir filetrees older than 1 day under storagecenter
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "thumb-localcachedir"), "-m", "filetree", "-t", TimeSpan.FromDays(1).ToString(), "-q" }));

            // delete IRM folders in irmcache folder older than IrmCacheDeletionAge. Irm file has extension "sfirm"
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "irmcache"), "-m", "folders", "-t", Configuration.IrmCacheDeletionAge.ToString(), "-q" }));

            // delete file trees in irmcache folder older than IrmCacheDeletionAge.
            Cleanup.Program.Start(new Arguments(new string[7] { "-d", Path.Combine(FileCleaner.SCConfig.StorageLocation, "irmcache"), "-m", "filetree", "-t", Configuration.IrmCacheDeletionAge.ToString(), "-q" }));

            LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("DeleteFile::CleanUpTempFolder - Exit"));
        }

        /// <summary>
        /// Only active with cloud storage enabled, because cached local copies are removed only
        /// when the cloud holds the object. The chosen setting is parsed as whole hours; e.g. "48"
        /// gives a period of two days. A non-numeric setting makes int.Parse throw. Uses its own
        /// provider, independent of the instance field.
        /// </summary>
        public static void CleanUpPersistentStorage(CleanupOperation cleanupOperation)
        {
            if (OnPremise.IsCloudStorageEnabled())
            {
                int threasholdPeriodSetting = int.Parse(cleanupOperation == CleanupOperation.UnExpected
                ? Configuration.CacheCleanupFileThreasholdPeriodUnExpected : Configuration.CacheCleanupFileThresholdPeriodNormal);

                TimeSpan period = new TimeSpan(threasholdPeriodSetting, 0, 0);
                var provider = StorageUtils.GetNewCloudStorageProvider();

                DeleteCacheFiles(Path.Combine(FileCleaner.SCConfig.StorageLocation, PathSelector.PersistentStorageDirName), period, provider);
            }
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so concurrent calls run one at a
        /// time, including recursive ones from the same thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void DeleteCacheFiles(string baseDirectoryName, TimeSpan period, ICloudStorageProvider provider)
        {
            try
            {
                // Only files inside subdirectories are examined; files lying directly in the
                // starting folder are never considered.
                foreach (string dirpath in Directory.GetDirectories(baseDirectoryName))
                {
                    DirectoryInfo parentdir = new DirectoryInfo(dirpath);
                    foreach (string filepath in Directory.EnumerateFiles(dirpath))
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(filepath);
                            int fiindex = fi.Name.IndexOf("fi");
                            // The key is the immediate parent folder name, "/", the name text
                            // before the first "fi", then the rest with underscores turned into
                            // hyphens. Example: folder "b1" with file "ab_fi1_2" gives
                            // "b1/ab_fi1-2". A name without "fi" gives index -1, Substring throws
                            // and the per-file catch logs it.
                            string objectKey = parentdir.Name + "/" + fi.Name.Substring(0, fiindex) + (fi.Name.Substring(fiindex).Replace('_', '-'));
                            fi.Refresh();

                            // Compared against LastWriteTime, which is local time, so both sides
                            // use local time.
                            var earliestTimestampToBeDeleted = DateTime.Now.Subtract(period);

                            // A file is deleted only when it is older than the period and the
                            // cloud reports the object exists, so a copy missing from the cloud is
                            // kept.
                            if (fi.LastWriteTime < earliestTimestampToBeDeleted && CommonExtensions.ExecuteSync<bool>(provider.FileExists(StorageConfig.GetSource().GetContainerName(), objectKey)))
                            {
                                fi.Delete();
                                LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("Deleted File {0} from persistentstorage", fi.Name));
                            }
                        }
                        catch (Exception e)
                        {
                            LogManager.WriteLog1(LogLevel.Error, LogMessageType.DatabaseOperationWarning, string.Format("DeleteFile::DeleteCacheFiles: Failed to delete {0}. Exception: {1}", filepath, e));
                        }
                    }

                    // Recurses after this folder's files are handled, so child folders are emptied
                    // before this folder is checked for emptiness.
                    DeleteCacheFiles(dirpath, period, provider);
                    if (Configuration.DeleteEmptyFoldersAfterFileDeletion)
                    {
                        DeleteFolderIfEmpty(dirpath);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.WriteLog1(LogLevel.Error, LogMessageType.DatabaseOperationWarning, string.Format("DeleteFile::DeleteCacheFiles: Exception: {0}", e));
            }
        }

        /// <summary>
        /// Deletes a folder only if it exists and has no entries, non-recursively; returns true
        /// only when the deletion succeeded, with failures logged and reported as false.
        /// </summary>
        private static bool DeleteFolderIfEmpty(string folderName)
        {
            bool isDirDeleted = false;
            if (Directory.Exists(folderName))
            {
                if (!Directory.EnumerateFileSystemEntries(folderName).Any())
                {
                    try
                    {
                        DirectoryInfo folder = new DirectoryInfo(folderName);
                        folder.Delete(false);
                        LogManager.WriteLog1(LogLevel.Info, LogMessageType.ApplicationInformation, string.Format("Deleted Directory {0} from persistentstorage", folder.Name));
                        isDirDeleted = true;
                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLog1(LogLevel.Error, LogMessageType.DatabaseOperationWarning, string.Format("DeleteFile::DeleteCacheFiles: Failed to delete {0}. Exception: {1}", folderName, e));
                    }
                }
            }
            return isDirDeleted;
        }
    }
}
