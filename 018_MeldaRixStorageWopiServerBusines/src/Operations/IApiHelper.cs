/*
 * Declares the operations the WOPI logic runs against MeldaRix and the storage center: locks,
 * items and folders, downloads, uploads, shares and bootstrapper lookups. The lock, unlock,
 * download info, file hash, base file info, root container and WopiSrc calls return a
 * BootStrapOperationsResult. Direct item calls return SDK models. Most calls carry a logId for
 * tracing. The correlation id is set through its own method rather than passed to each call.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// MeldaRix API and storage center operations. Most take streamId, meldaRixUrl and zoneId,
    /// but the position of the user or owner id varies between methods. Every one of these is a
    /// string, so an argument swap compiles without warning.
    /// </summary>
    public interface IApiHelper
    {
        /// <summary>
        /// Lock takes a WopiLockInfo and a LockType. Update and Unlock identify the lock by the
        /// sfLockId string instead.
        /// </summary>
        Task<BootStrapOperationsResult> LockFileAsync(string streamId, WopiLockInfo lockInfo, string meldaRixUrl, string zoneId, LockType lockType, string fileId, string shareId, string logId);

        Task<Share> GetShareAsync(string streamId, string shareId, string meldaRixUrl, string zoneId, string userId, string logId);

        Task UpdateFileLockAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, LockType lockType);

        /// <summary>
        /// ownerId comes before meldaRixUrl here. In CreateFolderAsync and DeleteItemAsync it
        /// comes last.
        /// </summary>
        Task<Item> GetItemAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId);

        /// <summary>
        /// Besides the lock id and owner, unlocking also takes fileId and shareId. Lock takes these
        /// two as well, but UpdateFileLockAsync does not.
        /// </summary>
        Task<BootStrapOperationsResult> UnlockFileAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, string fileId, string shareId, string logId);

        /// <summary>
        /// ownerId sits second here, as in GetItemAsync and UpdateItemDetailsAsync.
        /// </summary>
        Task<FileLock> GetFileLockAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId);

        Task<Item> UpdateItemDetailsAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string newName);

        /// <summary>
        /// The folder name is second and the owner is last, unlike GetItemAsync.
        /// </summary>
        Task<Folder> CreateFolderAsync(string streamId, string name, string meldaRixUrl, string zoneId, string ownerId);

        Task DeleteItemAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        Task<IEnumerable<Item>> EnumerateChildrenAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        Task<string> EnumerateAncestorsAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId);

        /// <summary>
        /// Synchronous, taking the url to hash and the secret.
        /// </summary>
        string HashZoneAuth(string url, string secret);

        Task<Stream> GetFileAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string logId);

        /// <summary>
        /// Reads from a ready download URL rather than from meldaRixUrl and zoneId.
        /// </summary>
        Task<Stream> GetFileStreamFromSCAsync(string streamId, string downloadUrl, string logId);

        /// <summary>
        /// Both parentStreamId, first, and newStreamId, fourth, are strings, so swapping them would
        /// compile.
        /// </summary>
        Task<string> GetNewAccessTokenAsync(string parentStreamId, string meldaRixUrl, string zoneId, string newStreamId, string userId, string logId);

        Task<BootStrapOperationsResult> GetDownloadInfoAsync(string streamId, string meldaRixUrl, string zoneId, string action, string userId, string shareId, string fileId, string logId, bool isShareRequest);

        /// <summary>
        /// Unlike the download and base info calls, this one also takes isShareViewRequest after
        /// isShareRequest.
        /// </summary>
        Task<BootStrapOperationsResult> GetFileHashAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string shareId, string fileId, string logId, bool isShareRequest, bool isShareViewRequest);

        Task<BootStrapOperationsResult> GetBaseFileInfoAsync(string streamId, string meldaRixUrl, string zoneId, string wopiAction, string userId, string shareId, string fileId, string logId, bool isShareRequest);

        Task<BootStrapOperationsResult> GetRootContainerAsync(string meldaRixUrl, string zoneId, string userId, string logId);

        Task<BootStrapOperationsResult> GetFileWopiSrcAsync(string meldaRixUrl, string zoneId, string userId, string xWopiHostNativeFileName, string logId);

        /// <summary>
        /// meldaRixUrl and zoneId come after the ids here. overwrite is optional and defaults to
        /// false.
        /// </summary>
        Task<UploadResponse> UploadUsingClientSDKAsync(string fileName, string title, Stream inputStream, string folderId, string userId, string shareId, string meldaRixUrl, string zoneId, bool overwrite = false);

        /// <summary>
        /// userId comes before zoneId here, while GetFileAsync takes zoneId before userId.
        /// </summary>
        Task<WopiResponse> GetShareUrlAsync(string streamId, string meldaRixUrl, string userId, string zoneId, string logId);

        /// <summary>
        /// Synchronous: it turns a WopiResponse into an HttpResponseMessage for the given id.
        /// </summary>
        HttpResponseMessage CheckWopiResponse(WopiResponse wopiResponse, string id, string logId);

        void SetCorrelationId(string correlationId);
    }
}
