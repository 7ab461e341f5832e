/*
 * Contract for a client that manages file locks: two async calls check liveness and unlock with a
 * service account, and the synchronous ones lock, unlock and list locked files in string-keyed
 * dictionaries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
    public interface ICicoClient
    {
        Task<bool> IsAliveAsync();
        Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile);
        LockedFileInfo GetLockedFileInfo(string filePath);
        LockedFileInfo LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath);
        bool UnlockFile(string filePath, bool temporaryOperation);
        Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath);
        Dictionary<string, LockedFileInfo> GetCheckedOutFiles(string parentFolderPath);
    }
}
