/*
 * Declares lock tracking for requested files: locking with options, reading a file's LockInfo,
 * unlocking, and listing the parent folder paths that are locked.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services;

public interface ILockedData
{
    bool LockFile(RequestedFile requestedFile, CicoServiceOptions options);
    LockInfo GetLockInfo(RequestedFile requestedFile);
    bool UnlockFile(RequestedFile requestedFile);

    HashSet<string> GetAllParentFolderPathLocked();
}
