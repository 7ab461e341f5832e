/*
 * Top-level lock operations: lock and unlock with an error message out and a temporary flag, and
 * list or read locked files. Also releases a folder's locks for a user with a status code, and
 * deletes every lock info file.
 */
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Model;
using System.Collections.Generic;

namespace CICOHostLibrary
{
    public interface ICicoManager
    {
        CicoItem LockFile(RequestedFile requestedFile, bool temporarilyUnlocked, out string errorMessage);
        bool UnlockFile(RequestedFile requestedFile, bool temporaryUnlock, out string errorMessage);
        Dictionary<string, LockedFileInfo> GetListOfLockedFile(string folderPath);
        Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath, string username, out CICOStatusCode statusCode);
        LockedFileInfo GetLockFile(string filePath);
        void RemoveAllLockInfoFiles();
    }
}
