/*
 * Maintains per-folder lock records as JSON lists of CicoItem, stored in a hidden
 * ".szclockinfo_donotdelete" subfolder with one ".szclocks_<uniqueName>" file per instance. Each
 * list file has a "_status" companion holding its last cleanup time. Adds and removals go through
 * AtomicReadWriteInFile, which reads the whole list, changes it and writes it back inside a region
 * keyed by file path and shared by all instances in the process. Cleanup reads every instance's
 * file in a folder. For a file owned by another instance, it first asks the owning service to
 * clean up, and only if that request is not accepted does it prune entries whose files are no
 * longer locked.
 */
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.CicoCache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CICOHostLibrary.Common;
using System.IO;

namespace CICOHostLibrary.PersistenceManager
{
    public class LockInfoFileManager : ILockInfoFileManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LockInfoFileManager));
        /// <summary>
        /// The field is static and set once, by the first constructor, so every instance
        /// serializes through the same region.
        /// </summary>
        private static LockedExecutionRegion LockedExecutionRegion;
        /// <summary>
        /// The bare file name of this instance's own lock list; every instance keeps its own file
        /// in each folder.
        /// </summary>
        private readonly string _currentSzLockInfoFile;

        private readonly IFileSystemWrapper _fsWrapper;
        private readonly IApiUtil _apiUtil;

        /// <summary>
        /// An ApiUtil over a new HttpClientService is created when none is injected. The file
        /// system wrapper has no default and must be supplied.
        /// </summary>
        public LockInfoFileManager(string uniqueName, IFileSystemWrapper fsWrapper,
            IApiUtil apiUtil = null,
            LockedExecutionRegion _lockedExecutionRegion = null)
        {
            _currentSzLockInfoFile = ".szclocks_" + uniqueName;
            _fsWrapper = fsWrapper;
            _apiUtil = apiUtil ?? new ApiUtil(new HttpClientService());
            // A region passed to a later constructor is discarded once the static field is set.
            Interlocked.CompareExchange(ref LockedExecutionRegion, _lockedExecutionRegion ?? new LockedExecutionRegion(), null);
        }

        /// <summary>
        /// Compares only the file-name part, ordinally and case-sensitively, so a lock list with
        /// the same name is treated as this instance's own in any folder.
        /// </summary>
        private bool IsCurrentSzLockInfoFile(string lockInfoFilePath)
        {

            return new FileInfo(lockInfoFilePath).Name == _currentSzLockInfoFile;
        }

        /// <summary>
        /// Adds or replaces this instance's record for the item in the lock list of the item's
        /// folder. Returns false for a missing name or folder, and on any failure.
        /// </summary>
        public async Task<bool> AddLockInfoAsync(CicoItem cicoItem)
        {
            if (string.IsNullOrEmpty(cicoItem?.FileName) || string.IsNullOrEmpty(cicoItem.FilePath))
            {
                log.Error($"AddLockInfoAsync - Null arguments");
                return false;
            }
            log.Debug($"AddLockInfoAsync - Entry - FilePath: {cicoItem.FilePath} FileName: {cicoItem.FileName}");
            try
            {
                // For example, FilePath "D:\share" and uniqueName "hostA" give
                // "D:\share\.szclockinfo_donotdelete\.szclocks_hostA".
                string lockInfoFile = Path.Combine(cicoItem.FilePath, ".szclockinfo_donotdelete", _currentSzLockInfoFile);
                // Recorded on the item before it is stored, because cleanup groups items by this
                // stored path to find the file each entry belongs to.
                cicoItem.LockInfoFileFullPath = lockInfoFile ;
                return await AtomicReadWriteInFile(lockInfoFile, cicoItem);
            }
            catch (Exception ex)
            {
                log.Error($"AddLockInfoAsync - Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Collects the entries from every instance's lock list under the folder. Returns an empty
        /// list when the lock-info folder is absent, and null if listing fails or an exception
        /// occurs.
        /// </summary>
        public async Task<List<CicoItem>> GetAllLockInfoForFolderAsync(string folderpath)
        {
            if (string.IsNullOrEmpty(folderpath))
            {
                log.Error($"GetAllLockInfoForFolderAsync - Invalid argument");
                return null;
            }
            log.Debug($"GetAllLockInfoForFolderAsync - Entry {folderpath}");
            var cicoItems = new List<CicoItem>();
            try
            {
                var lockInfoDirPath = Path.Combine(folderpath, ".szclockinfo_donotdelete");
                var lockInfoFiles = _fsWrapper.GetAllFilesUnderDirectory2Levels(lockInfoDirPath);
                if (lockInfoFiles == null)
                {
                    log.Error("Failed to get lock info file list");
                    return null;
                }
                foreach (var lockFile in lockInfoFiles)
                {
                    // Unreadable or corrupt lists come back null and are skipped, so one bad file
                    // does not hide the others.
                    var cicoItemList = await ReadCicoItemsListFromFile(lockFile);
                    if (cicoItemList != null)
                    {
                        cicoItems.AddRange(cicoItemList);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error($"GetAllLockInfoForFolderAsync - Exception: {ex}");
                return null;
            }
            return cicoItems;
        }

        /// <summary>
        /// Prunes lock records left behind for files that are no longer open, one lock-list file at
        /// a time. The result is false only when a removal write failed. A listing failure is
        /// reported as true, like having nothing to clean.
        /// </summary>
        public async Task<bool> CleanupAllPossibleOrphanLocksAsync(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                log.Error("CleanupAllPossibleOrphanLocksAsync - Null of Invalid argument");
                return false;
            }
            log.Debug($"CleanupAllPossibleOrphanLocksAsync - Entry {folderPath}");
            var cicoItemListAll = await GetAllLockInfoForFolderAsync(folderPath);
            if (cicoItemListAll == null)
            {
                log.Debug($"GetAllPossibleOrphanLocksAsync - there is no lockInfo available in {folderPath}");
                return true;
            }
            // Groups by the path stored in each entry when it was added, so entries are written
            // back to the file they came from.
            IEnumerable<IGrouping<string, CicoItem>> lockInfoPerFileList = cicoItemListAll.GroupBy(x => x.LockInfoFileFullPath);
            bool fileCleanedUp = true;
            foreach (var grp in lockInfoPerFileList)
            {
                string lockInfoFilePath = grp.Key;
                string lockStatusFilePath = lockInfoFilePath + "_status";
                log.Info($"CleanupAllPossibleOrphanLocksAsync - LockInfo Cleanup called for filepath:{lockInfoFilePath}");

                // Another instance's file is touched only after two guards: a recent cleanup
                // recorded in its status file, or an accepted cleanup request to its owner, skips
                // it. This instance's own file goes straight to the scan.
                if (!IsCurrentSzLockInfoFile(lockInfoFilePath))
                {
                    // A missing status file reads as null, so a never-cleaned file falls through
                    // to the cleanup request.
                    var lockStatusFileInfo = await ReadLockStatusFile(lockStatusFilePath);
                    if (lockStatusFileInfo != null)
                    {
                        // Skips the group when fewer than CLEANUP_INTERVAL_OTHER seconds have
                        // passed since the recorded cleanup time.
                        var timeDiff = DateTime.UtcNow - lockStatusFileInfo.LastModifiedUTC;
                        if (timeDiff.TotalSeconds < Constants.CLEANUP_INTERVAL_OTHER)
                        {
                            log.Debug($"CleanupAllPossibleOrphanLocksAsync - LockInfo file is already cleaned at:{lockStatusFileInfo.LastModifiedUTC} for filepath:{lockInfoFilePath}");
                            continue;
                        }
                    }

                    var cicoItem = grp.FirstOrDefault();
                    if (cicoItem == null)
                    {
                        log.Warn($"CleanupAllPossibleOrphanLocksAsync- LockInfo[{lockInfoFilePath}] is empty.");
                        continue;
                    }
                    // A true response means the owning service accepted the request to clean its
                    // own list, so no forced edit is made here.
                    var response = await _apiUtil.MakeCleanUpRequestAsync(cicoItem);
                    if (response)
                    {
                        log.Debug($"CleanupAllPossibleOrphanLocksAsync- CICO service at machine [{cicoItem.Ip}] is successfully enqueued for self cleanup for parentFolderPath {cicoItem.FilePath}, so avoiding forced cleanup.");
                        continue;
                    }
                    log.Info($"SZC {cicoItem.Ip} or its CICO service seems to be down, cleaning up its lock-info file");
                }
                // Gathers full paths of entries whose files no longer appear locked.
                var fileNamesToCleanUp = new List<string>();
                foreach (var cicoItem in grp)
                {
                    // An entry deliberately unlocked for a while is kept until
                    // TEMPORARY_UNLOCK_DURATION seconds after its last status change, even though
                    // its file is open for writing.
                    if (cicoItem.Status == CicoItemStatus.TemporarilyUnlocked && (DateTime.UtcNow - cicoItem.StatusUpdateTime).TotalSeconds <= Constants.TEMPORARY_UNLOCK_DURATION)
                    {
                        continue;
                    }

                    // IsFileLocked reports a missing file as locked, so entries for deleted files
                    // are kept by this test.
                    if (!_fsWrapper.IsFileLocked(cicoItem.GetFullPath))
                    {
                        log.Warn($"CleanupAllPossibleOrphanLocksAsync - File: {cicoItem.GetFullPath} is not locked but exists in cache");
                        fileNamesToCleanUp.Add(cicoItem.GetFullPath);
                    }
                }


                // Starts true so that a group with nothing to remove still gets a fresh status
                // timestamp.
                bool updateSuccess = true;
                if (fileNamesToCleanUp.Count > 0)
                {
                    updateSuccess = await AtomicReadWriteInFile(lockInfoFilePath, null, fileNamesToCleanUp.ToArray());
                    if (!updateSuccess)
                    {
                        log.Warn($"CleanupAllPossibleOrphanLocksAsync - error removing orphan lock info for filepath:{lockInfoFilePath}");
                    }
                    fileCleanedUp = fileCleanedUp && updateSuccess;
                }
                // The status time is written only when the list is already consistent, so a failed
                // removal is retried on the next pass instead of being held back by the interval.
                if (updateSuccess)
                {
                    await WriteLockStatusFile(lockStatusFilePath, lockInfoFilePath);
                }
            }
            return fileCleanedUp;
        }

        /// <summary>
        /// Removes one entry from this instance's lock list in the given folder. Returns false on
        /// empty arguments, an unreadable list, no matching entry or a write error.
        /// </summary>
        public async Task<bool> RemoveLockInfoAsync(string parentFolderPath, string filename)
        {
            if (string.IsNullOrEmpty(parentFolderPath) || string.IsNullOrEmpty(filename))
            {
                log.Error($"RemoveLockInfoAsync - Null or Invalid arguments");
                return false;
            }
            string lockInfoFile = Path.Combine(parentFolderPath, ".szclockinfo_donotdelete", _currentSzLockInfoFile);
            // Matched case-insensitively against each entry's full path inside
            // AtomicReadWriteInFile.
            string filePath = Path.Combine(parentFolderPath, filename);
            log.Debug($"RemoveLockInfoAsync - Entry FilePath: {filePath}, LockInfoFile: {lockInfoFile}");
            try
            {
                return await AtomicReadWriteInFile(lockInfoFile, null, filePath);
            }
            catch (Exception ex)
            {
                log.Error($"RemoveLockInfoAsync - Exception: {ex}");
                return false;
            }
        }

            /// <summary>
            /// Runs synchronously, unlike its name suggests. It deletes this instance's lock list
            /// and its status file, then the shared folder. parentFolderPath must not be null,
            /// since Path.Combine throws on null.
            /// </summary>
            public bool RemoveLockInfoFileAsync(string parentFolderPath)
            {
            string currentSessionLockInfoDirPath = Path.Combine(parentFolderPath, ".szclockinfo_donotdelete");
            string lockInfoFile = Path.Combine(currentSessionLockInfoDirPath, _currentSzLockInfoFile);
            string lockStatusFile = lockInfoFile + "_status";
            log.Debug($"Enter - parentFolderpath: {parentFolderPath}, LockInfoFile: {lockInfoFile}, LockInfoStatusFile: {lockStatusFile}");
            // The && short-circuits, so the status file is deleted only if the lock-list deletion
            // returned true. Missing files count as deleted.
            var result = _fsWrapper.DeleteFile(lockInfoFile) && _fsWrapper.DeleteFile(lockStatusFile);
            if(result)
            {
                // Succeeds only when no other instance's files remain. Its outcome does not affect
                // the returned result.
                _fsWrapper.DeleteFolder(currentSessionLockInfoDirPath );
            }
            return result;
            }

        /// <summary>
        /// Runs a read-modify-write on one lock list while holding the region for that path, so
        /// concurrent adds and removes on the same file cannot overwrite each other. A null item
        /// selects removal by filePaths; otherwise the item is added or replaced.
        /// </summary>
        private async Task<bool> AtomicReadWriteInFile(string lockInfoFile, CicoItem cicoItem=null, params string[] filePaths)
        {
            // The key is the full list-file path, so different folders and instances proceed in
            // parallel while calls on one file wait their turn.
            using (await LockedExecutionRegion.EnterAsync(lockInfoFile).ConfigureAwait(false))
            {
                // Null here means a missing, empty or corrupt file. Removal treats that as
                // failure, while adding starts a new list.
                List<CicoItem> cicoItemList = await ReadCicoItemsListFromFile(lockInfoFile);

                if(cicoItem==null)
                {
                    if(cicoItemList == null)
                    {
                        log.Error($"AtomicReadWriteInFile - Unable to read file lockInfoFile: {lockInfoFile}");
                        return false;
                    }
                    // For example, with entries for a.docx and b.docx, removing "D:\share\A.DOCX"
                    // drops a.docx because matching ignores case, and [b.docx] is written back.
                    // Removing the last entry leaves an empty list, which deletes the file.
                    if(cicoItemList.RemoveAll(x=> filePaths.Contains(x.GetFullPath,StringComparer.OrdinalIgnoreCase))>0)
                    {
                        if (!await WriteCicoItemsListToFile(lockInfoFile, cicoItemList))
                        {
                            log.Error($"AtomicReadWriteInFile - Error writing to file {lockInfoFile}");
                            return false;
                        }
                        return true;
                    }
                    log.Warn("AtomicReadWriteInFile - Lock info(s) do(es) not exist");
                    // Nothing matched, so the file is left untouched and the caller sees false.
                    return false;
                }

                if (cicoItemList == null)
                {
                    cicoItemList = new List<CicoItem>();
                }
                // An earlier entry for the same file name is replaced, not duplicated. This name
                // comparison is case-sensitive, unlike the path match used for removal.
                cicoItemList = cicoItemList.Where(x => x.FileName != cicoItem.FileName).ToList();
                cicoItemList.Add(cicoItem);
                if (!await WriteCicoItemsListToFile(lockInfoFile, cicoItemList))
                {
                    log.Error($"AtomicReadWriteInFile - Error writing to file {lockInfoFile}");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Returns null on an empty path and whenever the wrapper yields no list, so callers cannot
        /// tell a missing file from a corrupt one.
        /// </summary>
        private async Task<List<CicoItem>> ReadCicoItemsListFromFile(string lockInfoFile)
        {
            if (string.IsNullOrEmpty(lockInfoFile))
            {
                log.Error("ReadCicoItemsListFromFile - Null or invalid argument");
                return null;
            }
            log.Debug($"ReadCicoItemsListFromFile - Entry {lockInfoFile}");
            List<CicoItem> cicoItemList = await _fsWrapper.ReadFromFileAsync<List<CicoItem>>(lockInfoFile);
            if (cicoItemList == null)
            {
                log.Info($"ReadCicoItemsListFromFile - No lock info in file (first access or corrupt): {lockInfoFile}");
                return null;
            }
            return cicoItemList;
        }

        /// <summary>
        /// Returns null on an empty path or when the status file cannot be read. The cleanup caller
        /// treats null as "no recent cleanup".
        /// </summary>
        private async Task<LockStatusFile> ReadLockStatusFile(string lockStatusFilePath)
        {
            if (string.IsNullOrEmpty(lockStatusFilePath))
            {
                log.Error($"ReadLockStatusFile - Null or invalid argument");
                return null;
            }
            log.Debug($"ReadLockStatusFile - Entry {lockStatusFilePath}");
            var lockStatusInfo = await _fsWrapper.ReadFromFileAsync<LockStatusFile>(lockStatusFilePath);
            if (lockStatusInfo == null)
            {
                log.Error($"ReadLockStatusFile - Failed to read lock status from file: {lockStatusFilePath}");
                return null;
            }
            return lockStatusInfo;
        }

        /// <summary>
        /// Records the current UTC time for the given lock list, creating the hidden folder first
        /// if needed. Returns false if that folder or the write fails.
        /// </summary>
        private async Task<bool> WriteLockStatusFile(string lockStatusFilePath, string lockInfoFilePath)
        {
            if (string.IsNullOrEmpty(lockStatusFilePath) || string.IsNullOrEmpty(lockInfoFilePath))
            {
                log.Error($"WriteLockStatusFile - Null or invalid argument");
                return false;
            }
            log.Debug($"WriteLockStatusFile - Entry LockStatusFilePath: {lockStatusFilePath}, LockInfoFilePath: {lockInfoFilePath}");
            var lockStatusDir = Path.GetDirectoryName(lockStatusFilePath);
            if (!_fsWrapper.CreateHiddenDirectoryIfNeeded(lockStatusDir))
            {
                log.Error($"WriteCicoItemsListToFile - Unable to create directory: {lockStatusDir}");
                return false;
            }
            var lockStatusInfo = new LockStatusFile { LockInfoFilePath = lockInfoFilePath, LastModifiedUTC = DateTime.UtcNow };
            if (!await _fsWrapper.WriteToFileAsync(lockStatusFilePath, lockStatusInfo))
            {
                log.Error($"Error writing lock status info to file: {lockStatusFilePath}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Persists the whole list, replacing the previous contents. An empty list deletes the file
        /// instead of writing an empty array, and still returns true.
        /// </summary>
        private async Task<bool> WriteCicoItemsListToFile(string lockInfoFile, List<CicoItem> cicoItemsList)
        {
            if (string.IsNullOrEmpty(lockInfoFile) || cicoItemsList == null)
            {
                log.Error("WriteCicoItemsListToFile - Null or Invalid arguments");
                return false;
            }
            log.Debug($"WriteCicoItemsListToFile - Entry writing {lockInfoFile} - {cicoItemsList.Count} items");
            // Deleting the file keeps the folder free of empty lists, which lets
            // RemoveLockInfoFileAsync and DeleteFolder remove it later. The DeleteFile result is
            // not checked.
            if (cicoItemsList.Count == 0)
            {
                _fsWrapper.DeleteFile(lockInfoFile);
                return true;
            }
            try
            {
                string lockInfoDir = Path.GetDirectoryName(lockInfoFile);
                // A failure here is only logged; WriteToFileAsync creates a missing parent folder
                // itself, and its result decides the outcome.
                if (!_fsWrapper.CreateHiddenDirectoryIfNeeded(lockInfoDir))
                {
                    log.Error($"WriteCicoItemsListToFile - Unable to create directory: {lockInfoDir}");
                }

                if (!await _fsWrapper.WriteToFileAsync(lockInfoFile, cicoItemsList))
                {
                    log.Error($"Error writing lock info to file: {lockInfoFile}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error($"WriteCicoItemsListToFile - Exception: {ex}");
                return false;
            }

            return true;
        }
    }
    
    
}
