namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    using MeldaRix.Api.Client.Models;
    using MeldaRix.Api.Client.Transfers;
    using MeldaRix.Storage.Wopi.Models;
    using MeldaRix.Storage.Wopi.Models.BaseInfo;
    using MeldaRix.Storage.Wopi.Models.Http;
    using MeldaRix.Storage.Wopi.Models.OfficeModels;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;
    using LockType = MeldaRix.Api.Client.Models.LockType;

    /// <summary>
    /// Instance interface to helper class for Api.
    /// </summary>
    public interface IApiHelper
    {
        /// <summary>
        /// Locks a file in MeldaRix.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="lockInfo">lock info</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="lockType">requested lock type</param>
        /// <param name="fileId">fileId</param>
        /// <param name="shareId">shareId</param>
        /// <param name="logId">log id</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<BootStrapOperationsResult> LockFileAsync(string streamId, WopiLockInfo lockInfo, string meldaRixUrl, string zoneId, LockType lockType, string fileId, string shareId, string logId);

        /// <summary>
        /// Gets the share
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="shareId">share Id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="userId">Owner's account/user id</param>
        /// <param name="logId">log id</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<Api.Client.Models.Share> GetShareAsync(string streamId, string shareId, string meldaRixUrl, string zoneId, string userId, string logId);

        /// <summary>
        /// Updates MeldaRix file lock.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="sfLockId">MeldaRix file lock id</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="lockType">The lock type you want to update</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task UpdateFileLockAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, Api.Client.Models.LockType lockType);

        /// <summary>
        /// Gets  the item.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<Api.Client.Models.Item> GetItemAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId);

        /// <summary>
        /// Unlocks a stream
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="sfLockId">MeldaRix file lock id</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="fileId">file Id</param>
        /// <param name="shareId">share Id</param>
        /// <param name="logId">log id</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<BootStrapOperationsResult> UnlockFileAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, string fileId, string shareId, string logId);

        /// <summary>
        /// Gets the file lock
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        Task<Api.Client.Models.FileLock> GetFileLockAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId);

        /// <summary>
        /// Renames the item to newName and returns the updated item.
        /// </summary>
        Task<Api.Client.Models.Item> UpdateItemDetailsAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string newName);

        /// <summary>
        /// Creates a folder named name under the given parent stream id.
        /// </summary>
        Task<Api.Client.Models.Folder> CreateFolderAsync(string streamId, string name, string meldaRixUrl, string zoneId, string ownerId);

        Task DeleteItemAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        /// <summary>
        /// Enumerates the children of an item or share
        /// </summary>
        /// <param name="streamId">Stream Id of the item or Share Id (if user is unauthenticated)</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="ownerId">Owner's account/user id</param>
        /// <returns>Children of an item or share</returns>
        Task<IEnumerable<Api.Client.Models.Item>> EnumerateChildrenAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        /// <summary>
        /// Returns the ancestors of an item as one string; the format is set by the implementation.
        /// </summary>
        Task<string> EnumerateAncestorsAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        /// <summary>
        /// Calculates crypto hash of the input URL using Zone HTTP secret from Server config.
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="secret">zone http secret</param>
        /// <returns>crypto hash hex encoded</returns>
        string HashZoneAuth(string url, string secret);

        /// <summary>
        /// Returns document stream from input URL.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="meldaRixUrl">Created url needs to be appended to this meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="userId">Owner's account/user id</param>
        /// <param name="logId">log id</param>
        /// <returns>Document stream from input URL</returns>
        Task<Stream> GetFileAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string logId);

        /// <summary>
        /// Returns document stream from input URL.
        /// </summary>
        /// <param name="streamId">stream Id</param>
        /// <param name="downloadUrl">download url</param>
        /// <param name="logId">log id</param>
        /// <returns>Document stream from input URL</returns>
        Task<Stream> GetFileStreamFromSCAsync(string streamId, string downloadUrl, string logId);

        /// <summary>
        /// gets a new access token from meldarix with streamId or shareId.
        /// </summary>
        /// <param name="parentStreamId">stream Id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zone Id</param>
        /// <param name="newStreamId">new stream Id</param>
        /// <param name="logId">log id</param>
        /// <param name="userId">Owner's account/user id</param>
        /// <returns>new access token</returns>
        Task<string> GetNewAccessTokenAsync(string parentStreamId, string meldaRixUrl, string zoneId, string newStreamId, string userId, string logId);

        /// <summary>
        /// Gets the bootstrap information needed for downloading the files
        /// </summary>
        /// <param name="streamId">streamId</param>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="action">action</param>
        /// <param name="userId">userId</param>
        /// <param name="shareId">shareId</param>
        /// <param name="fileId">fileId</param>
        /// <param name="logId">logId id</param>
        /// <param name="isShareRequest">true if the request is for a share url(Unofficial access)</param>
        /// <returns>bootstrap info with the file base info</returns>
        Task<BootStrapOperationsResult> GetDownloadInfoAsync(string streamId,
            string meldaRixUrl,
            string zoneId,
            string action,
            string userId,
            string shareId,
            string fileId,
            string logId,
            bool isShareRequest);

        /// <summary>
        /// Gets the FileHash information between getDownloadInfo and base file info
        /// </summary>
        /// <param name="streamId">streamId</param>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="userId">userId</param>
        /// <param name="shareId">shareId</param>
        /// <param name="fileId">fileId</param>
        /// <param name="logId">logId id</param>
        /// <param name="isShareRequest">true if the request is for a share url(Unofficial access)</param>
        /// <param name="isShareViewRequest">true if the request is for a view action from a share</param>
        /// <returns>bootstrap info with the file base info</returns>
        Task<BootStrapOperationsResult> GetFileHashAsync(string streamId,
            string meldaRixUrl,
            string zoneId,
            string userId,
            string shareId,
            string fileId,
            string logId,
            bool isShareRequest,
            bool isShareViewRequest);

        /// <summary>
        /// Gets the bootstrap information
        /// </summary>
        /// <param name="streamId">streamId</param>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="wopiAction">wopiAction</param>
        /// <param name="userId">userId</param>
        /// <param name="shareId">shareId</param>
        /// <param name="fileId">fileId</param>
        /// <param name="logId">logId id</param>
        /// <param name="isShareRequest">true if the request is for a share url(Unofficial access)</param>
        /// <returns>bootstrap info with the file base info</returns>
        Task<BootStrapOperationsResult> GetBaseFileInfoAsync(string streamId,
            string meldaRixUrl, 
            string zoneId,
            string wopiAction,
            string userId,
            string shareId,
            string fileId, 
            string logId, 
            bool isShareRequest);

        /// <summary>
        /// Gets information about the root folder.
        /// </summary>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="userId">userId</param>
        /// <param name="logId">logId id</param>
        /// <returns>bootstrap info with the folder base info</returns>
        Task<BootStrapOperationsResult> GetRootContainerAsync(string meldaRixUrl, string zoneId, string userId, string logId);

        /// <summary>
        /// Gets the file information for the input wopiSrc
        /// </summary>
        /// <param name="meldaRixUrl">meldaRixUrl</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="userId">userId</param>
        /// <param name="xWopiHostNativeFileName">xWopiHostNativeFileName</param>
        /// <param name="logId">logId id</param>
        /// <returns>bootstrap info with the base information for the input wopiSrc</returns>
        Task<BootStrapOperationsResult> GetFileWopiSrcAsync(string meldaRixUrl, string zoneId, string userId, string xWopiHostNativeFileName, string logId);

        /// <summary>
        /// Uploads a file using the client SDK.
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="title">new name to be updated for file or folder</param>
        /// <param name="inputStream">input stream</param>
        /// <param name="folderId">parent folder id where upload has to be done in MeldaRix</param>
        /// <param name="userId">Owner's account/user id</param>
        /// <param name="shareId">Share id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="zoneId">zoneId</param>
        /// <param name="overwrite">overwrite</param>
        /// <returns>UploadResponse</returns>
        Task<UploadResponse> UploadUsingClientSDKAsync(string fileName, string title, Stream inputStream, string folderId, string userId, string shareId, string meldaRixUrl, string zoneId, bool overwrite = false);

        /// <summary>
        /// Attempts to generate a share URL given a zone ID.
        /// </summary>
        /// <param name="streamId">Stream id or Share id</param>
        /// <param name="meldaRixUrl">MeldaRix URL</param>
        /// <param name="userId">UserId</param>
        /// <param name="zoneId">ZoneId</param>
        /// <param name="logId">LogId</param>
        /// <returns>The wopi response object that contains the response stream if available</returns>
        Task<WopiResponse> GetShareUrlAsync(string streamId, string meldaRixUrl, string userId, string zoneId, string logId);

        /// <summary>
        /// Checks the wopi response and throws exceptions for the caller API to handle
        /// </summary>
        /// <param name="wopiResponse">WopiResponse</param>
        /// <param name="id">Id of the wopiSrc</param>
        /// <param name="logId">LogId</param>
        /// <returns>success HttpResponseMessage</returns>
        HttpResponseMessage CheckWopiResponse(WopiResponse wopiResponse, string id, string logId);

        /// <summary>
        /// Sets correlation id
        /// </summary>
        /// <param name="corrleationId">correlation id</param>
        void SetCorrelationId(string corrleationId);
    }
}
