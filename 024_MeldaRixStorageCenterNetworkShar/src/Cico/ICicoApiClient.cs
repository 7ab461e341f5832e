using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
    /// <summary>
    /// Client contract for the external check-out/check-in lock service.
    /// </summary>
    public interface ICicoApiClient
    {
        /// <summary>
        /// Checks if the service is alive and also resets the timeout
        /// </summary>
        Task<bool> IsAliveAsync();

        /// <summary>
        /// Call the CIC service to release the lock on file
        /// </summary>
        Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile);

        /// <summary>
        /// Gets the locked file info for requested file
        /// </summary>
        /// <param name="filePath">Path of file</param>
        /// <returns></returns>
        Task<LockedFileInfo> GetLockedFileInfo(string filePath);

        /// <summary>
        /// Locks a file for the given filename and sfUserId
        /// </summary>
        /// <param name="filePath">Path of file to be locked</param>
        /// <param name="sfUserId">User id of user who has locked the file.</param>
        /// <param name="temporaryOperation">Operation is temporary such as Copy.(It is regular operation such as Upload when set to false)</param>
        /// <param name="oldFilePath">If the file is renamed, oldFilePath describes the previous filepath of the file.</param>
        /// <returns></returns>
        Task<LockedFileInfo> LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath);

        /// <summary>
        /// Unlocks a file for the current user
        /// </summary>
        /// <param name="filePath">Path of file to be locked</param>
        /// <param name="temporaryOperation">Operation is temporary such as Copy.(It is regular operation such as Upload when set to false)</param>
        /// <returns></returns>
        Task<bool> UnlockFile(string filePath, bool temporaryOperation);

        /// <summary>
        /// Unlocks the files in the folder that are locked based on the user context. Returns a dict of unlocked file paths. Value is the lock info of the file.
        /// </summary>
        /// <param name="folderPath">Path of the folder to be locked</param>
        /// <returns></returns>
        Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath);

        /// <summary>
        /// Gets the checked out files .
        /// </summary>
        /// <param name="parentFolderPath">The path of parent folder.</param>
        /// <returns>Returns the paths of the checked out files or null, if the parent folder has no checked out files themselfs</returns>
        Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath);

    }
}
