/*
 * Persists CicoItem lock info per folder: add one, read a folder's list, remove one by file name
 * or the folder's whole file, and clean up orphan locks.
 */
using CICOHostLibrary.CicoCache;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CICOHostLibrary.PersistenceManager
{
    public interface ILockInfoFileManager
    {
        Task<bool> AddLockInfoAsync(CicoItem cicoItem);
        Task<List<CicoItem>> GetAllLockInfoForFolderAsync(string folderpath);
        Task<bool> CleanupAllPossibleOrphanLocksAsync(string folderPath);
        Task<bool> RemoveLockInfoAsync(string parentFolderPath, string filename);
        bool RemoveLockInfoFileAsync(string parentFolderPath);
    }
}
