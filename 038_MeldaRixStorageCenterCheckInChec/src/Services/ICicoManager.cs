/*
 * Declares the check-in and check-out operations: locking and unlocking a requested file, listing
 * locked files under a folder path, fetching one file's lock info, releasing a folder's locks for
 * a user, and removing all lock info files.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services;

public interface ICicoManager
{
    CicoItem LockFile(RequestedFile requestedFile, bool temporarilyUnlocked, out string errorMessage);
    
    bool UnlockFile(RequestedFile requestedFile, bool temporaryUnlock, out string errorMessage);
    
    Dictionary<string, LockedFileInfo> GetListOfLockedFile(string folderPath);
    
    /// <summary>
    /// The dictionary is the return value, and the status code comes back through the out
    /// parameter.
    /// </summary>
    Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath, string username,
        out CicoStatusCode statusCode);

    public LockedFileInfo GetLockFile(string filePath);

    void RemoveAllLockInfoFiles();
}
