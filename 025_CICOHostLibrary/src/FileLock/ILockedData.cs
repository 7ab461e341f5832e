/*
 * Locks and unlocks a RequestedFile, reads its LockInfo, which may be null, and lists every parent
 * folder path that holds locks.
 */
using CICOHostLibrary.Model;
using System.Collections.Generic;

namespace CICOHostLibrary.FileLock
{
    public interface ILockedData
    {
        bool LockFile(RequestedFile requestedFile);
        LockInfo? GetLockInfo(RequestedFile? requestedFile);
        bool UnlockFile(RequestedFile requestedFile);
        HashSet<string> GetAllParentFolderPathLocked();
    }
}
