using System.Runtime.InteropServices;
using MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers;
using MeldaRix.StorageCenter.CheckInCheckOutService.Common;
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Constants;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;

/**
 *      Each service maintains a hidden file called .szclocks_<Ip> in hidden directory called .szclockinfo_donotdelete
 *      stored in each file/folder subtree (i.e. folder and all its descendants). This hidden folder is created by
 *      current service whenever it is needed for the first time. Cos, the number of folders containing lock entries
 *      would usually be far smaller than the total number of folders in the local file system.
 *
 *      If the service is down/crashed, then either another instance will take over the node, or the node is deleted.
 *      Hence the corresponding lock info file becomes orphan, and needs to be cleaned up.
 *
 *      The lock info file contains a serialized list of cico objects. The service registers these cico items into
 *      cached file system.
 */
public class LockInfoFileManager : ILockInfoFileManager
{
    /// <summary>
    /// Static but reassigned by every constructor call, so all instances share whichever region was
    /// created last; per-file exclusion holds only while a single instance is in use.
    /// </summary>
    private static LockedExecutionRegion _lockedExecutionRegion;

    private readonly string _currentSzLockInfoFile;
    private readonly IFileSystemWrapper _fsWrapper;
    private readonly ILogger<LockInfoFileManager> _logger;
    private readonly IApiUtil _apiUtil;

    public LockInfoFileManager(
        IDns dnsService,
        IFileSystemWrapper fsWrapper,
        IApiUtil apiUtil,
        ILogger<LockInfoFileManager> logger
    )
    {
        if (dnsService == null)
        {
            throw new ArgumentNullException(nameof(dnsService));
        }

        this._fsWrapper = fsWrapper ?? throw new ArgumentNullException(nameof(fsWrapper));
        this._apiUtil = apiUtil ?? throw new ArgumentNullException(nameof(apiUtil));
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Current lock info file name                  
        _currentSzLockInfoFile = ".szclocks_" + dnsService.GetLocalIpAddress();
        // Replaces the shared region on each construction; a second instance would drop any locks
        // held through the previous one.
        _lockedExecutionRegion = new LockedExecutionRegion();
    }

    public async Task<bool> AddLockInfoAsync(CicoItem cicoItem, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(cicoItem?.FileName) || string.IsNullOrEmpty(cicoItem.FilePath))
        {
            _logger.LogError("{Method} - Null arguments", nameof(AddLockInfoAsync));
            return false;
        }

        _logger.LogDebug("{Method} - Entry - FilePath: {FilePath} FileName: {FileName}", nameof(AddLockInfoAsync), cicoItem.FilePath, cicoItem.FileName);

        try
        {
            // The lock info file sits in the hidden folder next to the locked file and is named
            // after this node's IP, so each node writes only its own file.
            var lockInfoFile = Path.Combine(Path.Combine(cicoItem.FilePath, ".szclockinfo_donotdelete"), _currentSzLockInfoFile);

            // Set LockInfoFilePath
            cicoItem.LockInfoFileFullPath = lockInfoFile;

            return await AtomicReadWriteInFile(lockInfoFile, options, cicoItem);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Method} - Exception", nameof(AddLockInfoAsync));
            return false;
        }
    }

    public async Task<List<CicoItem>> GetAllLockInfoForFolderAsync(string folderpath, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(folderpath))
        {
            _logger.LogError("{Method} - Invalid argument", nameof(GetAllLockInfoForFolderAsync));
            return null;
        }

        _logger.LogDebug("{Method} - Entry {FilePath}", nameof(GetAllLockInfoForFolderAsync), folderpath);

        List<CicoItem> cicoItems = new();

        try
        {
            var lockInfoFolderPath = Path.Combine(folderpath, ".szclockinfo_donotdelete");
            // Lists what sits under the hidden folder, one lock info file per node, so entries
            // from every node are collected.
            var fileList = _fsWrapper.GetAllFilesUnderDirectory2Levels(lockInfoFolderPath, options);

            if (fileList == null)
            {
                _logger.LogError("Failed to get lock info file list");
                return null;
            }

            foreach (var file in fileList)
            {
                // Reads here take no region lock, so a file being rewritten at the same moment may
                // be read in either state.
                var fileCicoItems = await ReadCicoItemsListFromFile(file, options);

                // A file that cannot be read is skipped so the other nodes' entries are still
                // returned.
                if (fileCicoItems is not null)
                {
                    cicoItems.AddRange(fileCicoItems);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Method} - Exception", nameof(GetAllLockInfoForFolderAsync));
            return null;
        }
        return cicoItems;
    }

    public async Task<bool> CleanupAllPossibleOrphanLocksAsync(string folderPath, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            _logger.LogError("{Method} - Null of Invalid argument", nameof(CleanupAllPossibleOrphanLocksAsync));
            return false;
        }

        _logger.LogDebug("{Method} - Entry {FilePath}", nameof(CleanupAllPossibleOrphanLocksAsync), folderPath);

        var cicoItems = await GetAllLockInfoForFolderAsync(folderPath, options);

        // A null list covers both a missing lock info folder and a read failure; either way the
        // cleanup reports success.
        if (cicoItems == null)
        {
            _logger.LogDebug("{Method} - there is no lockInfo available in {FilePath}", nameof(CleanupAllPossibleOrphanLocksAsync), folderPath);
            return true;
        }

        // Entries are grouped by the lock info file they came from, so each node's file is judged
        // and rewritten on its own.
        var groupedCicoItemList = cicoItems.GroupBy(x => x.LockInfoFileFullPath);

        bool fileCleanedUp = true;
        foreach (var grp in groupedCicoItemList)
        {
            var lockInfoFilePath = grp.Key;
            var lockStatusFilePath = lockInfoFilePath + "_status";

            _logger.LogInformation("{Method} - LockInfo Cleanup called for filepath:{FilePath}", nameof(CleanupAllPossibleOrphanLocksAsync), lockInfoFilePath);

            // INFO: skipping for current szclockInfoFile, because it might have been updated and has no lock status file associated
            if (!IsCurrentSzLockInfoFile(lockInfoFilePath))
            {
                var lockStatus = await ReadLockStatusFile(lockStatusFilePath, options);

                if (lockStatus != null)
                {
                    // INFO: if file has been updated recently (in last 15 mins), then skip this for now
                    if ((DateTime.UtcNow - lockStatus.LastModifiedUTC).TotalSeconds < CicoConstants.CLEANUP_INTERVAL_OTHER_IN_SECONDS)
                    {
                        _logger.LogDebug("{Method} - LockInfo file is already cleaned at:{UtcTime} for filepath:{FilePath}", nameof(CleanupAllPossibleOrphanLocksAsync), lockStatus.LastModifiedUTC, lockInfoFilePath);
                        continue;
                    }
                }

                // Its also an indication that there is some issue with the creating service.
                // Lets request cleanup for the first lock-info on the list, the parent folder is available on each
                var firstItem = grp.FirstOrDefault();

                if (firstItem == null)
                {
                    _logger.LogWarning("{Method}- LockInfo[{File}] is empty.", nameof(CleanupAllPossibleOrphanLocksAsync), lockInfoFilePath);
                    continue;
                }

                // If the owning node accepts a self-cleanup request it is assumed alive and its
                // file is left alone; only when the request fails is the file cleaned here.
                if (await _apiUtil.MakeCleanUpRequestAsync(firstItem))
                {
                    _logger.LogDebug("{Method} - CICO service at machine [{Ip}] is successfully enqueued for self cleanup for parentFolderPath {FilePath}, so avoiding forced cleanup.", nameof(CleanupAllPossibleOrphanLocksAsync), firstItem.Ip, firstItem.FilePath);
                    continue;
                }

                _logger.LogInformation("SZC {Ip} or its CICO service seems to be down, cleaning up its lock-info file", firstItem.Ip);
            }

            var filePathToBeCleanedUp = new List<string>();

            foreach (var cicoItem in grp)
            {
                // if locked by TU(temporarily-unlocked), lets not override it for about 10 min
                if ((cicoItem.Status == CicoItemStatus.TemporarilyUnlocked)
                    && ((DateTime.UtcNow - cicoItem.StatusUpdateTime).TotalSeconds <= CicoConstants.TEMPORARY_UNLOCK_DURATION_IN_SECONDS))
                {
                    continue;
                }

                // Check with filesystem that file is actually locked, if not then its an orphan cicoItem
                if (!_fsWrapper.IsFileLocked(cicoItem.GetFullPath, options))
                {
                    _logger.LogWarning("{Method} - File: {FilePath} is not locked but exists in cache", nameof(CleanupAllPossibleOrphanLocksAsync), cicoItem.GetFullPath);
                    filePathToBeCleanedUp.Add(cicoItem.GetFullPath);
                }
            }

            bool isDone = true;
            if (filePathToBeCleanedUp.Count > 0)
            {
                // All orphans of one lock info file are removed in a single locked
                // read-modify-write rather than one write per entry.
                isDone = await AtomicReadWriteInFile(lockInfoFilePath, options, filePaths: [.. filePathToBeCleanedUp]);

                if (!isDone)
                {
                    _logger.LogWarning("{Method} - error removing orphan lock info for filepath:{FilePath}", nameof(CleanupAllPossibleOrphanLocksAsync), lockInfoFilePath);
                }

                // One failed file makes the overall result false, but the loop still goes on to
                // the remaining files.
                fileCleanedUp &= isDone;
            }

            // The status file is refreshed even when no orphan was found, which starts the
            // 15-minute quiet period for that lock info file.
            if (isDone)
            {
                await WriteLockStatusFile(lockStatusFilePath, lockInfoFilePath, options);
            }
        }

        return fileCleanedUp;
    }

    public async Task<bool> RemoveLockInfoAsync(string parentFolderPath, string filename, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(parentFolderPath) || string.IsNullOrEmpty(filename))
        {
            _logger.LogError("{Method} - Null or Invalid arguments", nameof(RemoveLockInfoAsync));
            return false;
        }

        var lockInfoFile = Path.Combine(Path.Combine(parentFolderPath, ".szclockinfo_donotdelete"), _currentSzLockInfoFile);

        var filepath = Path.Combine(parentFolderPath, filename);

        _logger.LogDebug("{Method} - Entry FilePath: {FilePath}, LockInfoFile: {LockInfoFile}", nameof(RemoveLockInfoAsync), filepath, lockInfoFile);

        try
        {
            // Removal matches on full path, which is folder plus file name, compared without
            // regard to case.
            return await AtomicReadWriteInFile(lockInfoFile, options, filePaths: filepath);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Method} - Exception", nameof(RemoveLockInfoAsync));
            return false;
        }
    }

    public bool RemoveLockInfoFileAsync(string parentFolderPath, CicoServiceOptions options)
    {
        var lockInfoDir = Path.Combine(parentFolderPath, ".szclockinfo_donotdelete");
        var lockInfoFile = Path.Combine(lockInfoDir, _currentSzLockInfoFile);
        var lockInfoStatusFile = lockInfoFile + "_status";

        _logger.LogDebug("Enter - parentFolderpath: {parentFolderPath}, LockInfoFile: {LockInfoFile}, LockInfoStatusFile: {LockInfoStatusFile}", parentFolderPath, lockInfoFile, lockInfoStatusFile);

        // delete lock info first
        var result = _fsWrapper.DeleteFile(lockInfoFile, options) && _fsWrapper.DeleteFile(lockInfoStatusFile, options);

        // Try to delete .szclockinfo_donotdelete directory
        if (result)
        {
            // Only attempted after both deletes succeed; the result is ignored since other nodes'
            // files may still be in the folder.
            _fsWrapper.DeleteFolder(lockInfoDir, options);
        }

        return result;
    }


    /// <summary>
    /// Avoids double reads/writes for an attribute update to any cico in a lock info:
    /// 1. Read one cico item using GetCico() API or its siblings (local flavor) -> this triggers folder cache to load,
    ///     which inturn triggers this method to create any missing cico pointers & attributes
    /// 2. Make update to the cico using SetCico() or any of its siblings (local flavor) -> this leads to enqueuing
    ///     message to lock info manager to write attributes back to the lock info file. In this flavor, the file
    ///     is being read again (the newly updated version) and written back to disk.
    ///
    /// The below function avoids that second read.
    /// </summary>
    /// <param name="lockInfoFile"></param>
    /// <param name="options"></param>
    /// <param name="cicoItem"></param>
    /// <returns></returns>
    private async Task<bool> AtomicReadWriteInFile(string lockInfoFile, CicoServiceOptions options, CicoItem cicoItem = null, params string[] filePaths)
    {
        // Exclusive lock, write lock
        // two cases: 
        // 1. Remove stale attributes (cico == null) and write back the updated list to file
        // 2. Add cico item (maintaining uniqueness, no duplicates, hence filename is the key, if case matches), and write back the updated list to file
        //
        // case 1 & 2 keeps on jumping between two locks for each entry, hence need to keep the lock for as long as required
        using (await _lockedExecutionRegion.EnterAsync(lockInfoFile, true).ConfigureAwait(false))
        {
            var cicoItemList = await ReadCicoItemsListFromFile(lockInfoFile, options);

            if (cicoItem == null)
            {
                if (cicoItemList is null)
                {
                    _logger.LogError("{Method} - Unable to read file lockInfoFile: {LockInfoFile}", nameof(AtomicReadWriteInFile), lockInfoFile);
                    return false;
                }

                // Matching ignores case, so "A.txt" and "a.txt" are both removed; returning false
                // when nothing matched lets callers tell a missing entry from a successful
                // removal.
                if (cicoItemList.RemoveAll(x => filePaths.Contains(x.GetFullPath, StringComparer.OrdinalIgnoreCase)) <= 0)
                {
                    _logger.LogWarning("{Method} - Lock info(s) do(es) not exist", nameof(AtomicReadWriteInFile));
                    return false;
                }

                if (!await WriteCicoItemsListToFile(lockInfoFile, cicoItemList, options))
                {
                    _logger.LogError("{Method} - Error writing to file {LockInfoFile}", nameof(AtomicReadWriteInFile), lockInfoFile);
                    return false;
                }

                return true;
            }

            // A missing or unreadable lock info file starts a fresh list instead of failing the
            // add.
            cicoItemList ??= new();

            // Replaces any existing entry with the same file name (case-sensitive compare), so
            // re-adding a lock overwrites it rather than duplicating it; "A.txt" and "a.txt" would
            // both be kept.
            cicoItemList = cicoItemList
                .Where(x => { return x.FileName != cicoItem.FileName; })
                .ToList();

            cicoItemList.Add(cicoItem);

            if (!await WriteCicoItemsListToFile(lockInfoFile, cicoItemList, options))
            {
                _logger.LogError("{Method} - Error writing to file {LockInfoFile}", nameof(AtomicReadWriteInFile), lockInfoFile);
                return false;
            }

            return true;
        }
    }


    /// <summary>
    /// Caution: Assumption, lock-region is held before invoking this method.
    ///          The lock is held primarily to avoid read & write conflict, when two threads want to update the
    ///          lock-info at same time. This needs to be built at the call-site
    /// </summary>
    /// <param name="lockInfoFile"></param>
    /// <param name="options"></param>
    /// <returns></returns>
    private async Task<List<CicoItem>> ReadCicoItemsListFromFile(string lockInfoFile, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(lockInfoFile))
        {
            _logger.LogError("{Method} - Null or invalid argument", nameof(ReadCicoItemsListFromFile));
            return null;
        }

        _logger.LogDebug("{Method} - Entry {LockInfoFile}", nameof(ReadCicoItemsListFromFile), lockInfoFile);

        var cicoItems = await _fsWrapper.ReadFromFileAsync<List<CicoItem>>(lockInfoFile, options);

        if (cicoItems is null)
        {
            _logger.LogError("{Method} - Failed to read lock info from file: {LockInfoFile}", nameof(ReadCicoItemsListFromFile), lockInfoFile);
            return null;
        }

        return cicoItems;
    }

    private async Task<LockStatusFile> ReadLockStatusFile(string lockStatusFilePath, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(lockStatusFilePath))
        {
            _logger.LogError("{Method} - Null or invalid argument", nameof(ReadLockStatusFile));
            return null;
        }

        _logger.LogDebug("{Method} - Entry {LockStatusFilePath}", nameof(ReadLockStatusFile), lockStatusFilePath);

        var lockStatusFile = await _fsWrapper.ReadFromFileAsync<LockStatusFile>(lockStatusFilePath, options);

        if (lockStatusFile is null)
        {
            _logger.LogError("{Method} - Failed to read lock info from file: {LockStatusFilePath}", nameof(ReadLockStatusFile), lockStatusFilePath);
            return null;
        }

        return lockStatusFile;
    }

    private async Task<bool> WriteLockStatusFile(string lockStatusFilePath, string lockInfoFilePath, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(lockStatusFilePath) || string.IsNullOrEmpty(lockInfoFilePath))
        {
            _logger.LogError("{Method} - Null or invalid argument", nameof(WriteLockStatusFile));
            return false;
        }

        _logger.LogDebug("{Method} - Entry LockStatusFilePath: {LockStatusFilePath}, LockInfoFilePath: {LockInfoFilePath}", nameof(WriteLockStatusFile), lockStatusFilePath, lockInfoFilePath);

        var directory = Path.GetDirectoryName(lockStatusFilePath);

        if (!_fsWrapper.CreateHiddenDirectoryIfNeeded(directory, options))
        {
            _logger.LogError("{Method} - Unable to create directory: {Directory}", nameof(WriteLockStatusFile), directory);
            return false;
        }

        // The timestamp is UTC to match the age check in the cleanup, which compares against
        // DateTime.UtcNow.
        var lockStatus = new LockStatusFile
        {
            LockInfoFilePath = lockInfoFilePath,
            LastModifiedUTC = DateTime.UtcNow
        };

        if (!await _fsWrapper.WriteToFileAsync(lockStatusFilePath, lockStatus, options))
        {
            _logger.LogError("Error writing lock status info to file: {LockStatusFilePath}", lockStatusFilePath);
            return false;
        }

        return true;
    }

    private async Task<bool> WriteCicoItemsListToFile(string lockInfoFile, List<CicoItem> cicoItemsList, CicoServiceOptions options)
    {
        if (string.IsNullOrEmpty(lockInfoFile) || cicoItemsList == null)
        {
            _logger.LogError("{Method} - Null or Invalid arguments", nameof(WriteCicoItemsListToFile));
            return false;
        }

        _logger.LogDebug("{Method} - Entry writing {LockInfoFile} - {ItemCount} items", nameof(WriteCicoItemsListToFile), lockInfoFile, cicoItemsList.Count);

        // An empty list deletes the file rather than writing "[]", so removing the last lock
        // leaves no lock info file; the delete result is ignored and true is returned.
        if (cicoItemsList.Count == 0)
        {
            _fsWrapper.DeleteFile(lockInfoFile, options);
            return true;
        }

        try
        {
            // Create empty directory if needed
            var directory = Path.GetDirectoryName(lockInfoFile);

            // A failure to create the directory is only logged; the write below is still attempted
            // and reports the real failure.
            if (!_fsWrapper.CreateHiddenDirectoryIfNeeded(directory, options))
            {
                _logger.LogError("{Method} - Unable to create directory: {Directory}", nameof(WriteCicoItemsListToFile), directory);
            }

            if (!await _fsWrapper.WriteToFileAsync(lockInfoFile, cicoItemsList, options))
            {
                _logger.LogError("Error writing lock info to file: {LockInfoFile}", lockInfoFile);
                return false;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Method} - Exception", nameof(WriteCicoItemsListToFile));
            return false;
        }

        return true;
    }

    private bool IsCurrentSzLockInfoFile(string lockInfoFilePath)
    {
        // Compares only the file name, so any folder's lock info file written by this node's IP
        // counts as its own.
        var fileName = new FileInfo(lockInfoFilePath).Name;
        return fileName == _currentSzLockInfoFile;
    }
}
