/*
 * Declares persistence operations for lock records kept per folder: reading all records for a
 * folder, adding one record, removing a file's record, cleaning up orphaned locks and deleting a
 * folder's lock file. Each call takes the service options.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;

public interface ILockInfoFileManager
{
    Task<List<CicoItem>> GetAllLockInfoForFolderAsync(string folderpath, CicoServiceOptions options);
    
    Task<bool> AddLockInfoAsync(CicoItem cicoItem, CicoServiceOptions options);

    Task<bool> RemoveLockInfoAsync(string parentFolderPath, string filename, CicoServiceOptions options);
    Task<bool> CleanupAllPossibleOrphanLocksAsync(string folderPath, CicoServiceOptions options);

    bool RemoveLockInfoFileAsync(string parentFolderPath, CicoServiceOptions options);
}
