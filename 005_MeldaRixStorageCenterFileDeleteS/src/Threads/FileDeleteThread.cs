using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.Libraries.StorageInterfaces.Model;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.FileDeleteService.Services;

namespace MeldaRix.StorageCenter.FileDeleteService.Threads
{
    /// <summary>
    /// Processes the file delete queue: deletes queued files from cloud and local storage
    /// and cleans up temporary folders afterwards
    /// </summary>
    public class FileDeleteThread
    {
        #region Members

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger<FileDeleteThread> _logger;

        /// <summary>
        /// IDeleteProccessor instance to do the heavylifting for local storage file deletions
        /// </summary>
        private readonly IDeleteProcessor _deleteProcessor;

        private readonly FileDeleteUtility _fileDeleteUtility;

        /// <summary>
        /// A local reference to the Fule Delete Options that has already been alloted by the 
        /// worker service
        /// </summary>
        private readonly FileDeleteQueueProcessorTaskOptions _options;

        /// <summary>
        /// A local reference to the Storage Center Options that have already been alloted by the
        /// worker service
        /// </summary>
        private readonly StorageCenterOptions _scOptions;

        /// <summary>
        /// A local reference to the ICloudStorageProvider that needs to be set via the
        /// InitializeCloudStorageProvider() method
        /// </summary>
        private ICloudStorageProvider? _cloudStorageProvider;

        /// <summary>
        /// A list of SFQItems aka QItems. SFQueues manage and communicate operations
        /// to be handled by specific tasks.
        /// In this case, a QItem would contain information on a file id that needs to be deleted
        /// </summary>
        private List<SFQItem>? _deleteQItems;

        private IEnumerable<string>? _mtzBucketList;
        private IEnumerable<string> MtzBucketList
        {
            get 
            { 
                if (_mtzBucketList == null)
                {
                    var tenantFolders = Directory.EnumerateDirectories(
                        Path.Combine(_scOptions.StorageLocation,
                        PathSelector.PersistentStorageDirName)
                        );

                    // Keeps only the last path segment of each tenant folder, so a folder ending
                    // in "abc" becomes "abc". The Select is deferred, so the directory enumeration
                    // runs each time the list is walked, not when the field is set.
                    _mtzBucketList = tenantFolders.Select(x => x.Substring(x.LastIndexOf(PathSelector.SFPathSeparatorChar) + 1));
                }

                return _mtzBucketList;
            }
        }
       
        #endregion

        #region Constructors

        /// <summary>
        /// Default constructor - DI provides parameter
        /// </summary>
        public FileDeleteThread(ILogger<FileDeleteThread> logger,
            IOptionsSnapshot<FileDeleteQueueProcessorTaskOptions> options,
            IOptionsSnapshot<StorageCenterOptions> scOptions,
            IDeleteProcessor deleteProcessor,
            FileDeleteUtility fileDeleteUtility)
        {
            _logger = logger;
            _deleteProcessor = deleteProcessor;
            _fileDeleteUtility = fileDeleteUtility;
            _options = options.Value;
            _scOptions = scOptions.Value;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Called from the worker service for the threaded deletion of files
        /// </summary>
        public void StartDeletion()
        {
            _logger.LogInformation("StartDeletion - Enter");

            //Create a new cloud client if we're running on cloud
            InitializeCloudStorageProvider();

            // Continue while there are items in the queue:
            // 1. Repopulate the list of QItems to be processed
            //      We do this because we may not want to/cannot process all of the kits
            //      in the queue at a given time
            // 2. Iterate over the list and take exclusive control of each kit
            //      (QItems corresponding to files that are disposable are deleted at this point)
            // 3. Process each kit we have taken control of by deleting the file from disk
            _logger.LogInformation("StartDeletion - Started");
            string response = string.Empty;

            //we want to read the bucket list everytime - the tenant folder may get created and deleted
            _mtzBucketList = null;
            try
            {
                int noOfItems = _options.BatchSize;

                // The loop ends on a null response, an empty batch, or a batch in which no QItem
                // was removed. Without that last stop, items that keep failing would be fetched
                // again forever.
                do
                {
                    // Get QSvc Items now
                    response = QueueSvcHelpers.sendQSvcRequest("getQItems", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", null, null, null, noOfItems);
                    string status = string.Empty;
                    object? retval = QueueSvcHelpers.GetValuesFromJSON(response, "getQItems", null, out status);

                    _deleteQItems = retval as List<SFQItem>;
                    // A null result means the response could not be read as a list of QItems.
                    // Processing stops, and the temp cleanup below still runs.
                    if(_deleteQItems == null)
                    {
                        _logger.LogError("StartDeletion - Error processing QueueItems Response: _deleteQItems is null.");
                        break;
                    }
                    else if (_deleteQItems.Count == 0)
                    {
                        break;
                    }

                    _logger.LogInformation($"StartDeletion - Batch Loop - _deleteQItems.count = {_deleteQItems.Count}");

                    // Process this batch of QItems
                    if (ProcessQueueItems() == 0)            
                    { 
                        _logger.LogError("StartDeletion - Batch Loop - Could not delete any files. Breaking out of loop.");
                        break;
                    }

                } while (true);

                _logger.LogInformation("StartDeletion - Batch Loop Done");

                // Cleanup temp folder
                CleanUpTempFolder();

                // Cleanup LocalCache if it's present and above a certain size threshold
                _fileDeleteUtility.CleanUpPersistentStorage(_options.CacheCleanupFileThresholdPeriodNormal);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "StartDeletion - Exception thrown");
            }

            _logger.LogInformation("StartDeletion - Exit");
        }
        
        /// <summary>
        /// Creates the cloud storage provider when cloud storage is enabled
        /// </summary>
        private void InitializeCloudStorageProvider()
        {
            try
            {
                if (OnPremise.IsCloudStorageEnabled())
                {
                    // Only when cloud storage is enabled; otherwise the provider stays null and is
                    // never used, since the cloud delete path checks the same flag.
                    _cloudStorageProvider = StorageUtils.GetNewCloudStorageProvider();
                }
            }
            catch (Exception ex)
            {
                // Leaves the provider null, so cloud deletes throw per item and each item is
                // unlocked instead of deleted.
                _cloudStorageProvider = null;

                _logger.LogError(ex, "Exception thrown while creating cloud client");
            }
        }

        /// <summary>
        /// Converts a queue item file path to a cloud blob key
        /// </summary>
        /// <param name="queueItemBlob">A file path from a queue itemn "ItemBlob"</param>
        /// <returns>The blob key</returns>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        private static string GetCloudBlobKey(string queueItemBlob)
        {
            if (String.IsNullOrEmpty(queueItemBlob))
            {
                throw new ArgumentNullException("queueItemBlob", "Parameter can't be null or empty");
            }

            // The queue item blob is a path in the form of /<file storage provider>/<customer storage entity id>/<FILE ID>
            // Skip the provider and storage entity id parts in the path and convert the path to a key
            string[] pathParts = queueItemBlob.Split(new char[] { PathSelector.SFPathSeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (pathParts.Length < 2)
            {
                throw new ArgumentException("Parameter does not have enough subdirectories in path", "queueItemBlob");
            }

            // Figure out if this path has a multi-part file path at the end or a sigle part path
            string finalSegment = pathParts[pathParts.Length - 1];

            // Check the first couple of characters - the only valid ones are: fi (for file id), ch (for chunk file id)
            if (!finalSegment.StartsWith("fi") && !finalSegment.StartsWith("ch"))
            {
                throw new ArgumentException("File id in parameter is invalid: " + finalSegment, "queueItemBlob");
            }

            // The first two segments, the provider and the storage entity id, are dropped. For
            // example "/p/e/fi/ab/abc" becomes "fi/ab/abc" before it is converted to a key. A path
            // with exactly two segments fails the prefix check above unless its entity id segment
            // starts with "fi" or "ch".
            return PathSelector.ConvertSFFilePathToKey(SFPathUtils.CombineSFPath(pathParts.Skip(2).ToArray()));
        }

        /// <summary>
        /// Locks, deletes and removes each QItem of the current batch
        /// </summary>
        /// <returns>The number of QItems deleted from the queue</returns>
        public int ProcessQueueItems()
        {
            _logger.LogInformation("ProcessQueueItem - Enter");

            if (_deleteQItems == null || _deleteQItems.Count == 0)
            {
                _logger.LogError("ProcessQueueItem - No items");
                return 0;
            }

            int deletedQueueItemCount = 0;
            string storCenterID = _scOptions.StorageCenterId;

            SFQItem? currQueueItem = null;
            // Each pass handles the head item and removes it at the end whatever the outcome, so
            // the loop always ends. readyForDeletion gates every later step, and a failure at any
            // step skips all the steps after it.
            while (_deleteQItems.Count > 0)
            {
                // Flag for making the decision whether to delete the QItem
                bool readyForDeletion = true;
                var firstItem = _deleteQItems.First();
                currQueueItem = null;

                _logger.LogInformation("processing the QItem " + firstItem.QItemID);
                try
                {
                    _logger.LogInformation("processing the QItem " + firstItem.QItemID + " -  calling Update");
                    string response = QueueSvcHelpers.sendQSvcRequest("updateQItem", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", firstItem, null, null, 0);
                    // An empty response is treated as a failed lock update.
                    if (String.IsNullOrEmpty(response))
                    {
                        _logger.LogInformation("processing the QItem - Update failed " + firstItem.QItemID);
                        readyForDeletion = false;
                    }
                    else
                    {
                        _logger.LogInformation("processing the QItem - Update passed !!! " + firstItem.QItemID);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception thrown while updating the QItem: " + firstItem.QItemID);
                }

                // Check if the update was a success
                if (readyForDeletion)
                {
                    _logger.LogInformation("processing the QItem - Update passed " + firstItem.QItemID);
                    //we need to check to see if we actually have the lock - we'll order by datetime
                    try
                    {
                        _logger.LogInformation("processing the QItem - check if we got the lock " + firstItem.QItemID);
                        string sfqResp = QueueSvcHelpers.sendQSvcRequest("getQItem", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", firstItem, null, null, 0);
                        string status;
                        currQueueItem = QueueSvcHelpers.GetValuesFromJSON(sfqResp, "getQItem", null, out status) as SFQItem;
                        if (currQueueItem != null)
                        {
                            // Locking is confirmed by reading the QItem back: the lock is ours
                            // only when LockServerID matches this storage center
                            // (case-insensitive) and the current UTC ticks have not passed
                            // RetryTimeStamp. A successful update alone does not prove ownership,
                            // since another server may hold the lock. long.Parse throws on a
                            // missing or non-numeric RetryTimeStamp, and the catch below then
                            // treats the item as not locked.
                            if (string.Compare(storCenterID, currQueueItem.LockServerID, true) == 0 && DateTime.Now.ToUniversalTime().Ticks <= long.Parse(currQueueItem.RetryTimeStamp))
                            {
                                // This item is locked by us
                            }
                            else
                            {
                                _logger.LogError(" Couldn't get the lock QItem " + currQueueItem.QItemID);
                                readyForDeletion = false;
                            }
                        }
                        else
                        {
                            _logger.LogError(" Couldn't read the QItem");
                            readyForDeletion = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, " Exception thrown while locking QItem before deleting: " + firstItem.QItemID);
                        readyForDeletion = false;
                    }
                }

                // Check if file deletion was a success and we are expected to be running in cloud
                if (readyForDeletion && OnPremise.IsCloudStorageEnabled())
                {
                    // Remove the file from the cloud
                    try
                    {
                        // When the item blob has no "filepath" entry, the backup path is used
                        // instead.
                        string filePath = firstItem.GetFromItemBlob("filepath") ?? firstItem.BackUpFilePath;

                        // filePath value may be null or incorrect for the cut/paste scenarios (non-existent backuppath and filepath will have linked folder path)
                        if (SplitFileName.IsMultiPartFilename(filePath))
                        {
                            _logger.LogInformation("This is a chunked file");
                            var paths = SplitFileName.GetMultiPartFilePaths(filePath);
                            foreach (var path in paths)
                            {
                                DeleteFileFromCloudStorage(path);
                            }
                        }
                        else
                        {
                            DeleteFileFromCloudStorage(filePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, " Exception thrown while deleting the QItem from Cloud: " + firstItem.QItemID);
                        readyForDeletion = false;
                    }
                }

                // Local deletion runs only after the lock is confirmed and, when cloud storage is
                // on, after the cloud delete succeeded.
                if (readyForDeletion)
                {
                    try
                    {
                        DeleteFileFromLocalStorage(firstItem);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, " Exception thrown while deleting the QItem: " + firstItem.QItemID);
                        readyForDeletion = false;
                    }
                }

                if (readyForDeletion)
                {
                    _logger.LogInformation("removing the QItem " + firstItem.QItemID + " from the Queue");

                    // The response of the delete request is not checked, so the item is counted as
                    // deleted even if the queue service did not remove it.
                    QueueSvcHelpers.sendQSvcRequest("deleteQItem", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", firstItem, null, null, 0);
                    deletedQueueItemCount += 1;
                }
                else
                {
                    // Releases the lock on the item so it can be processed again. The copy read
                    // back from the queue is preferred, because it carries the current lock state;
                    // firstItem is the fallback when the read-back never happened or failed.
                    string response = QueueSvcHelpers.sendQSvcRequest("updateQItem", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", currQueueItem ?? firstItem, null, "unlock", 0);

                    if (String.IsNullOrEmpty(response))
                    {
                        _logger.LogInformation("processing the QItem - Processing failed - unlock the QItem " + firstItem.QItemID);
                    }
                }

                _logger.LogInformation("processing the QItem - Removing QItem " + firstItem.QItemID);
                // Removing the item by reference keeps the loop moving forward even when the item
                // failed.
                _deleteQItems.Remove(firstItem);
            }

            _logger.LogInformation("ProcessQueueItem - Exit");
            return deletedQueueItemCount;
        }

        /// <summary>
        /// Deletes a file from cloud storage, trying the encrypted extensions when the plain key does not exist
        /// </summary>
        /// <param name="filePath">The filePath to construct the file key and perform the deletion</param>
        private void DeleteFileFromCloudStorage(string filePath)
        {
            // Convert the file path to a blob key
            string blobKey = GetCloudBlobKey(filePath);
            if (string.IsNullOrEmpty(blobKey))
            {
                _logger.LogWarning("Path " + filePath + " resulted in empty blob key. Skipping.");
                return;
            }

            var deleteRequest = new DeleteObjectRequest()
            {
                BucketName = StorageConfig.GetSource().GetContainerName(),
                Key = blobKey
            };

            _logger.LogInformation("Deleting blob/object " + deleteRequest.Key + " from Cloud...");

            // Determine whether we should add and .aenc or .s3enc extension to this file when deleting it
            if (!_cloudStorageProvider!.FileExists(deleteRequest.BucketName, deleteRequest.Key).ExecuteSync())
            {
                // See if it has an alternative extension

                // Check for aenc:
                if (_cloudStorageProvider!.FileExists(deleteRequest.BucketName, deleteRequest.Key + ".aenc").ExecuteSync())
                {
                    // Append this extension and go with it
                    deleteRequest.Key += ".aenc";
                }
                else
                {
                    // Use s3enc and leave it be
                    deleteRequest.Key += ".s3enc";
                }
            }

            // Do the deed
            _cloudStorageProvider!.DeleteFile(deleteRequest).ExecuteSync();
            _logger.LogInformation("Deleted blob/object " + deleteRequest.Key + " successfully");
        }

        /// <summary>
        /// Deletes the file of a QItem from the local persistent storage
        /// </summary>
        /// <param name="sfq">An SFQItem instance. Contains information on a particular file to be deleted.</param>
        private void DeleteFileFromLocalStorage(SFQItem sfq)
        {
            string storageRoot = _scOptions.StorageLocation;

            string filePath = sfq.GetFromItemBlob("filepath") ?? sfq.BackUpFilePath;

            // filePath value may be null or incorrect for the cut/paste scenarios (non-existent backuppath and filepath will have linked folder path)

            filePath = SFPathUtils.StripStorageProvider(filePath).Trim(PathSelector.SFPathSeparatorChar);

            _logger.LogInformation("Deleting filePath {0}", filePath);

            // Persistent Storage Bucket
            if (Configuration.IsMultiTenant)
            {
                filePath = GetFilePathWithTenantBucket(filePath);
            }

            string fileName = SFPathUtils.GetFileNameFromSFPath(filePath);
            // The folder part is kept before the chunk names are built, because each chunk file
            // lives beside the original file.
            string sfFilePathWithoutFileName = SFPathUtils.GetSFFilePathWithoutFileName(filePath);

            //if file is chunked upload
            if (SplitFileName.IsMultiPartFilename(fileName))
            {
                _logger.LogInformation("This is a chunked file");

                // Each chunk name is resolved against the original folder and deleted separately.
                // A missing chunk only logs a warning.
                foreach (var splitFilename in SplitFileName.GetMultiPartFilePaths(fileName))
                {
                    string chunkedFilePath = Path.Combine(storageRoot, PathSelector.PersistentStorageDirName,
                        SFPathUtils.MakeLocalCacheFilenameForSFFilePath(SFPathUtils.CombineSFPath(sfFilePathWithoutFileName, splitFilename)));
                
                    _logger.LogInformation("Deleting File {0}", chunkedFilePath);
                    DeleteWithExtCheck(chunkedFilePath);
                }
            }
            else
            {
                // Construct the disk path to this file
                string diskPath = Path.Combine(storageRoot, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(filePath));

                _logger.LogInformation("Deleting File {0}", diskPath);
                DeleteWithExtCheck(diskPath);
            }

            // Don't bother with deleting empty folders if the user doesn't want us to
            if (_options.DeleteEmptyFolders)
            {
                /*
                 * Try to move back up the dir tree and delete any empty folders that are dangling around 
                 * in hopes that the directory tree can remain tidy and not accumulate a bunch of empty directories. 
                 * 
                 * The directory tree is of the form:
                 *      [PersistentStorage]/[TenantName] + SPC(SpecialCharacter)
                 *          fi/[FID[0]]/[FID[1]]/[FID[2]]/[FID]
                 *          dc/[user]
                 *          
                 *          here dc represents top-level folders: /personal, /zips, /zipstaging, /dc, /testdc
                 */
                try
                {
                    // Uses the path after the tenant bucket was substituted, so the folders
                    // cleaned match the ones on disk.
                    DeleteEmptyFolder(sfFilePathWithoutFileName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, " Exception thrown while deleting the QItem directory: " + sfq.QItemID);
                }
            } // end if we delete empty folders
        }

        /// <summary>
        /// Deletes the empty folders of the given path, from the deepest one upwards
        /// </summary>
        /// <param name="filePathWithoutFileName"></param>
        private void DeleteEmptyFolder(string filePathWithoutFileName)
        {
            // Check to see if the directory that contains this file now has no files in it
            // After the file for this queue item is deleted, start cleaning up all empty directories wit hthe given file path

            // No recursion - cleanup empty dirs
            // sample filePathWithoutFileName: tenant/fi/f2/f2f2
            string sfpath = filePathWithoutFileName.Trim(PathSelector.SFPathSeparatorChar);

            // First the tenant dir
            int idxTenantDirEnd = sfpath.IndexOf(PathSelector.SFPathSeparatorChar);

            // Then the chunk or storage provider dir
            idxTenantDirEnd = sfpath.IndexOf(PathSelector.SFPathSeparatorChar, idxTenantDirEnd + 1);

            if (idxTenantDirEnd >= 0)
            {
                string ppsRoot = Path.Combine(_scOptions.StorageLocation, PathSelector.PersistentStorageDirName, sfpath.Substring(0, idxTenantDirEnd));

                sfpath = sfpath.Substring(idxTenantDirEnd + 1);

                // Walks up one segment at a time from the deepest folder, with no recursion.
                while (sfpath.Length > 0)
                {
                    string newPath = Path.Combine(ppsRoot, sfpath);

                    // A missing folder does not stop the walk, so its parents are still tried. The
                    // walk stops at the first folder that exists and is not deleted.
                    if (Directory.Exists(newPath) && !_fileDeleteUtility.DeleteFolderIfEmpty(newPath))
                    {
                        // The folder is not empty - don't try to delete any more folder from ths path
                        break;
                    }

                    int lastSlashIdx = sfpath.LastIndexOf(PathSelector.SFPathSeparatorChar);

                    if (lastSlashIdx >= 0)
                    {
                        sfpath = sfpath.Substring(0, lastSlashIdx);
                    }
                    else
                    {
                        sfpath = string.Empty;
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the tenant part of the path with the existing tenant bucket folder
        /// </summary>
        /// <param name="filePath"></param>
        private string GetFilePathWithTenantBucket(string filePath)
        {
            // Expects at least one separator. If there is none, indx is -1 and Substring throws.
            var indx = filePath.IndexOf(PathSelector.SFPathSeparatorChar);

            string matchString = filePath.Substring(0, indx);

            var search = Path.GetDirectoryName(Path.Combine(_scOptions.StorageLocation,
                PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath(filePath)));
           
            if (string.IsNullOrEmpty(search))
            {
                _logger.LogWarning($"GetFilePathWithTenantBucket: Failed to GetDirectoryName " + filePath);
                return filePath;
            }

            foreach (var folder in MtzBucketList)
            {
                // String.Replace swaps every occurrence of the tenant part, not only the leading
                // one. A tenant name that also appears later in the path would be replaced there
                // too.
                string newPath = search.Replace(matchString, folder);

                _logger.LogInformation(string.Format("GetFilePathWithTenantBucket: dirPath: {0}", newPath));

                if (Directory.Exists(newPath))
                {
                    // The first bucket whose directory exists wins. The order of the buckets is
                    // the directory enumeration order.
                    return filePath.Replace(matchString, folder);
                }
            }

            _logger.LogWarning("GetFilePathWithTenantBucket: Tenant bucket not found - returning original path: " + filePath);
            return filePath;
        }

        private void DeleteWithExtCheck(string filePath)
        {
            // Only the first match is deleted, in this order: ".aenc", ".s3enc", then the plain
            // name. If more than one variant exists, the others stay on disk.
            if (File.Exists(filePath + ".aenc"))
            {
                File.Delete(filePath + ".aenc");
                return;
            }
            else if (File.Exists(filePath + ".s3enc"))
            {
                File.Delete(filePath + ".s3enc");
                return;
            }
            else if (File.Exists(filePath))
            {
                File.Delete(filePath);
                return;
            }

            _logger.LogWarning($"DeleteWithExtCheck: " + filePath + " does not exist");
        }

        /// <summary>
        /// Delete old files in the temp folders
        /// </summary>
        private void CleanUpTempFolder()
        {
            _logger.LogInformation("CleanUpTempFolder - Enter");

            _logger.LogInformation($"CleanUpTempFolder. Minimum age for files to be deleted in 'files' folder: {_options.MinTempFilesDeletionAge}");

            string storageRoot = _scOptions.StorageLocation;

            // Each call is given a folder, a delete mode and a minimum age, with ages ranging from
            // 6 hours to 1 day where fixed.
            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "files"),
                                            FileDeleteMode.Folders,
                                            _options.MinTempFilesDeletionAge,
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "tokens"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromHours(18),
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "testtokens"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromHours(18),
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "neatupload-tmp"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromDays(1),
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "splittemp"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromHours(6),
                                            false);

            // Delete old zip files
            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "savedzips"),
                                            FileDeleteMode.Files,
                                            _options.MinZipDeletionAge,
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "resumableuploads"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromDays(1),
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "thumbtemp"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromDays(1),
                                            false);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "sfundebug"),
                                            FileDeleteMode.Files,
                                            TimeSpan.FromDays(1),
                                            false);

            //auto thumb
            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "thumb-tempdir"),
                                            FileDeleteMode.Folders,
                                            TimeSpan.FromDays(1),
                                            true);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "thumb-localcachedir"),
                                            FileDeleteMode.Folders,
                                            TimeSpan.FromDays(1),
                                            true);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "thumb-tempdir"),
                                            FileDeleteMode.FileTree,
                                            TimeSpan.FromDays(1),
                                            true);

            _deleteProcessor.ProcessDeletion(Path.Combine(storageRoot, "thumb-localcachedir"),
                                            FileDeleteMode.FileTree,
                                            TimeSpan.FromDays(1),
                                            true);

            _logger.LogInformation("CleanUpTempFolder - Exit");
        }

        #endregion
    }
}
