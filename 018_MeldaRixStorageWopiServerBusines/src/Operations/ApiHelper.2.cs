/*
 * Wraps two ways of reaching the storage service for the WOPI server. Typed client calls on Items,
 * Shares and FileLock each build a fresh client and authenticate it with ZoneAuthentication made
 * from the zone id, the configured bot secret and a user id. Bootstrapper calls are empty-bodied
 * POSTs to a URL from Utils, naming their operation in the X-WOPI-EcosystemOperation header; any
 * JSON reply is deserialized into BootStrapOperationsResult, and any failure becomes an empty
 * string and then null. CorrelationId is per-instance state that is stamped onto bootstrapper
 * requests and AddHeader client calls, so set it before issuing calls. GetShareUrlAsync turns
 * exceptions into WopiResponse status codes, which CheckWopiResponse maps to HTTP replies.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Models.Http;
using System.Collections.Generic;
using MeldaRix.Api.Client.Security.Cryptography;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using Utils = MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration.Utils;
using CreateBootstrapperUrlRequest = MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration.CreateBootstrapperUrlRequest;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    public class ApiHelper : IApiHelper
    {
        /// <summary>
        /// Built from the same config in the constructor; it produces both the plain API base URL
        /// and the bootstrapper URLs used below.
        /// </summary>
        private Utils utils;

        /// <summary>
        /// Read at call time by every request builder, so changing it mid-flight affects later
        /// requests on this instance, including concurrent ones.
        /// </summary>
        public string CorrelationId { get; set; }

        public const string CorrelationIdHeaderName = "CorrelationId";
        /// <summary>
        /// Supplies BotZoneSecret for ZoneAuthentication and LockExpiryTimeInMins for lock creation
        /// and refresh.
        /// </summary>
        private readonly IConfig _config;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ApiHelper));

        public ApiHelper(IConfig config)
        {
            _config = config;
            utils = new Utils(_config);
        }

        /// <summary>
        /// Locks through the bootstrapper rather than the typed client. On success it writes the
        /// returned lock id into lockInfo.SfLockId, which UnlockFileAsync and UpdateFileLockAsync
        /// later take as sfLockId.
        /// </summary>
        public async Task<BootStrapOperationsResult> LockFileAsync(string streamId, WopiLockInfo lockInfo, string meldaRixUrl, string zoneId, LockType lockType, string fileId, string shareId, string logId)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, new CreateBootstrapperUrlRequest(
                zoneId,
                lockInfo.OwnerId,
                streamId,
                shareId,
                logId,
                null,
                CorrelationId));

            // A blank URL means Utils could not build one, so the method returns null without
            // sending any request.
            if (string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }
            // No LockId is set here because the server assigns one; the expiry comes from config
            // and the owner is the lock info's owner.
            var lockRequest = new FileLock
            {
                LockType = lockType,
                ExpirationTimeInMinutes = _config.LockExpiryTimeInMins,
                Owner = new Principal { Id = lockInfo.OwnerId }
            };
            var request = CreateSfWopiBootStrapperRequest(createUrl, streamId, "LOCK");
            request = AddAddtionalHeadersForSfWopiBootStrapper(request, fileId, streamId, null, null, false);
            // The request body has length zero, so the whole lock specification travels as JSON
            // inside the LOCK header.
            request.Headers.Add("LOCK", SafeJsonConverter.Serialize(lockRequest));
            Log.DebugFormat("LockFile(). MeldaRix File URL is {0}. ZoneId: {1}, LockType: {2}, fileId: {3}", createUrl, zoneId, lockType, fileId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            // An empty response is what GetSfWopiBootStrapperResponseAsync returns after any
            // failure, so this maps transport or HTTP errors to null.
            if (!string.IsNullOrWhiteSpace(response))
            {
                BootStrapOperationsResult result = null;
                result = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
                if (result == null)
                {
                    Log.DebugFormat("SF lock operation returned with a non 200 response " + response);
                }
                // The null-conditional means a reply that deserializes to null clears SfLockId
                // instead of throwing, and null is then returned.
                lockInfo.SfLockId = result?.SFLockId;
                return result;
            }
            return null;
        }

        /// <summary>
        /// Fetches one share with its Creator expanded, authenticating as userId in the given zone;
        /// client exceptions propagate to the caller.
        /// </summary>
        public async Task<Share> GetShareAsync(string streamId, string shareId, string meldaRixUrl, string zoneId, string userId, string logId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string uploadUrl = string.Format("{0}/Shares({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), shareId);
            Log.DebugFormat("GetShareAsync(). MeldaRix Share URL is {0}. StreamId: {1}, ZoneId: {2}, userId: {3}, LogId: {4}", uploadUrl, streamId, zoneId, userId, logId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);

            return await client.Shares.Get(new Uri(uploadUrl)).Expand("Creator").AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes an existing lock: sending the known LockId together with a new expiry window
        /// extends the same lock rather than creating a new one.
        /// </summary>
        public async Task UpdateFileLockAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, LockType lockType)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string lockUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("UpdateFileLock(). MeldaRix File URL is {0}. ZoneId: {1}, LockType: {2}", lockUrl, zoneId, lockType);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            var refreshLock = new FileLock
            {
                LockType = lockType,
                LockId = sfLockId,
                ExpirationTimeInMinutes = _config.LockExpiryTimeInMins,
                Owner = new Principal { Id = ownerId }
            };

            // The result is discarded; failures surface only as exceptions from ExecuteAsync.
            await client.FileLock.UpdateByItem(new Uri(lockUrl), refreshLock).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the item metadata for streamId as ownerId; CreateShareAsync reuses this to put the
        /// item into the new share.
        /// </summary>
        public async Task<Item> GetItemAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string getItemUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("GetItem(). MeldaRix File URL is {0}. ZoneId: {1}", getItemUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            return await client.Items.Get(new Uri(getItemUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Counterpart of LockFileAsync. Unlike locking, only the raw sfLockId is sent, in the
        /// UNLOCK header, and the reply is returned as-is without touching any lock info.
        /// </summary>
        public async Task<BootStrapOperationsResult> UnlockFileAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, String fileId, string shareId, string logId)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, new CreateBootstrapperUrlRequest(
                zoneId,
                ownerId,
                streamId,
                shareId,
                logId,
                null,
                CorrelationId));

            if (string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }

            var request = CreateSfWopiBootStrapperRequest(createUrl, streamId, "UNLOCK");
            request = AddAddtionalHeadersForSfWopiBootStrapper(request, fileId, streamId, null, null, false);
            request.Headers.Add("UNLOCK", sfLockId);
            Log.DebugFormat("UnlockFile(). MeldaRix File URL is {0}. ZoneId: {1}, streamId: {2}, fileId: {3}, logId: {4}", createUrl, zoneId, streamId, fileId, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        /// <summary>
        /// Reads the current lock of the item through the typed client, so unlike the bootstrapper
        /// calls it throws on failure instead of returning null.
        /// </summary>
        public async Task<FileLock> GetFileLockAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string getLockUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("GetFileLock(). MeldaRix File URL is {0}. ZoneId: {1}", getLockUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            return await client.FileLock.GetByItem(new Uri(getLockUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only Name is populated in the update payload, so a rename is the only change this sends.
        /// </summary>
        public async Task<Item> UpdateItemDetailsAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string newName)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string updateItemUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("UpdateItemDetails(). MeldaRix File URL is {0}. ZoneId: {1}", updateItemUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var result = client.Items.Update(new Uri(updateItemUrl), new Item { Name = newName }).AddHeader(CorrelationIdHeaderName, CorrelationId);
            return await result.ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// streamId identifies the parent item; the new folder, carrying only its name, is created
        /// beneath it and returned.
        /// </summary>
        public async Task<Folder> CreateFolderAsync(string streamId, string name, string meldaRixUrl, string zoneId, string ownerId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string createFolderUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("CreateFolder(). MeldaRix Folder URL is {0}. ZoneId: {1}", createFolderUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var result = client.Items.CreateFolder(new Uri(createFolderUrl), new Folder { Name = name }).AddHeader(CorrelationIdHeaderName, CorrelationId);
            return await result.ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the item at streamId, which may be a file or a folder.
        /// </summary>
        public async Task DeleteItemAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);
             
            string deleteUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("DeleteFolder(). MeldaRix Folder URL is {0}. ZoneId: {1}", deleteUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            await client.Items.Delete(new Uri(deleteUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Children come back with their Zone expanded; only the Feed of the response is returned.
        /// </summary>
        public async Task<IEnumerable<Item>> EnumerateChildrenAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string getChildrenUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("EnumerateChildren(). MeldaRix Folder URL is {0}. ZoneId: {1}", getChildrenUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var result = await client.Items.GetChildren(new Uri(getChildrenUrl)).Expand("Zone").AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
            return result.Feed;
        }

        /// <summary>
        /// Returns the item's Path string from a single Get, not a list of ancestor items.
        /// </summary>
        public async Task<String> EnumerateAncestorsAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string getItemUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
            Log.DebugFormat("EnumerateAncestors(). MeldaRix URL is {0}. ZoneId: {1}", getItemUrl, zoneId);

            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var item = await client.Items.Get(new Uri(getItemUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
            return item.Path;
        }

        public string HashZoneAuth(string url, string secret)
        {
            try
            {
                Uri uri = new Uri(url);
                var path = uri.PathAndQuery;

                var hash = new HMACSHA256(Convert.FromBase64String(secret));
                return Convert.ToBase64String(hash.ComputeHash(new UTF8Encoding().GetBytes(path)));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception thrown in HashZoneAuth. url: {0}, \nException: {1}", url, ex.ToString());
                return string.Empty;
            }
        }


        /// <summary>
        /// Downloads the file content through the typed client as userId. Every exception,
        /// including a bad URL, is logged and turned into a null stream, so callers must check for
        /// null.
        /// </summary>
        public async Task<Stream> GetFileAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string logId)
        {
            try
            {
                string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);

                string getDownloadUrl = string.Format("{0}/Items({1})", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), streamId);
                Log.DebugFormat("GetFileAsync(). MeldaRix URL is {0}. ZoneId: {1}, logId: {2}", getDownloadUrl, zoneId, logId);

                IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);
                client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);

                return await client.Items.Download(new Uri(getDownloadUrl), true).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception thrown in GetFileAsync. StreamId: {0}, logId: {1}, Exception: {2}", streamId, logId, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Fetches content directly from an already-known download URL with no zone authentication.
        /// Errors are not caught, and the response stream is handed back undisposed for the caller
        /// to close.
        /// </summary>
        public async Task<Stream> GetFileStreamFromSCAsync(string streamId, string downloadUrl, string logId)
        {
            Log.DebugFormat("GetFileStreamFromSCAsync(). streamId: {0}, downloadUrl: {1}, logId: {2}", streamId, downloadUrl, logId);

            var request = WebRequest.CreateHttp(downloadUrl);
            request.Method = "GET";
            request.Headers.Add(CorrelationIdHeaderName, CorrelationId);
            // Shares the SetSzcProxy step with the bootstrapper requests.
            MeldaRix.Libraries.StorageCenter.Utils.SetSzcProxy(request);
            return ((HttpWebResponse)await request.GetResponseAsync()).GetResponseStream();
        }

        /// <summary>
        /// Returns the raw bootstrapper reply string rather than a parsed result; an empty string
        /// covers both URL-building failure and request failure.
        /// </summary>
        public async Task<string> GetNewAccessTokenAsync(string parentStreamId, string meldaRixUrl, string zoneId, string newStreamId, string userId, string logId)
        {
            // This overload takes positional arguments; the new stream id is the target item, and
            // the parent stream id is passed separately.
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, newStreamId, logId, parentStreamId, CorrelationId);
            if(string.IsNullOrWhiteSpace(createUrl))
            {
                return string.Empty;
            }

            // No additional SF_* headers are added here, and the parent id is what appears in any
            // failure log.
            var request = CreateSfWopiBootStrapperRequest(createUrl, newStreamId, "GET_NEW_ACCESS_TOKEN");
            Log.DebugFormat("GetNewAccessToken(). MeldaRix URL is {0}. newStreamId: {1}, logId: {2}", createUrl, newStreamId, logId);

            return await GetSfWopiBootStrapperResponseAsync(request, logId, parentStreamId);
        }

        /// <summary>
        /// isShareRequest and action together decide, through Utils.IsShareViewRequest, whether the
        /// WopiSrc header names fileId or streamId.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetDownloadInfoAsync(string streamId, string meldaRixUrl, string zoneId, string action, string userId, String shareId, String fileId, string logId, bool isShareRequest)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, streamId, logId, null, CorrelationId);
            if(string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }

            var request = CreateSfWopiBootStrapperRequest(createUrl, utils.IsShareViewRequest(isShareRequest, action) ? fileId : streamId, "GET_DOWNLOAD_INFO");
            // Passing action means WOPI_ACTION is sent when it is non-blank, and SF_SHARE_ID is
            // sent only for share requests.
            request = AddAddtionalHeadersForSfWopiBootStrapper(request, fileId, streamId, action, shareId, isShareRequest);
            Log.DebugFormat("GetDownloadInfo(). MeldaRix URL is {0}. streamId: {1}, wopiAction: {2}, shareId: {3}, fileId: {4}, logId: {5}", createUrl, streamId, action, shareId, fileId, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        /// <summary>
        /// Unlike GetDownloadInfoAsync, the caller decides the share-view case directly through
        /// isShareViewRequest instead of deriving it from an action.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetFileHashAsync(string streamId, string meldaRixUrl, string zoneId, string userId, String shareId, String fileId, string logId, bool isShareRequest, bool isShareViewRequest)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, new CreateBootstrapperUrlRequest(
                zoneId,
                userId,
                streamId,
                shareId,
                logId,
                null,
                CorrelationId));

            if (string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }

            var request = CreateSfWopiBootStrapperRequest(createUrl, isShareViewRequest ? fileId : streamId, "GET_FILE_HASH");

            // The null action leaves out the WOPI_ACTION header, while the share header still
            // depends on isShareRequest.
            request = AddAddtionalHeadersForSfWopiBootStrapper(request, fileId, streamId, null, shareId, isShareRequest);
            Log.DebugFormat("GetFileHash(). MeldaRix URL is {0}. streamId: {1}, shareId: {2}, fileId: {3}, logId: {4}", createUrl, streamId, shareId, fileId, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        /// <summary>
        /// Follows the same header layout as GetDownloadInfoAsync, but the operation is
        /// CHECK_FILE_INFO and the action is named wopiAction.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetBaseFileInfoAsync(string streamId, string meldaRixUrl, string zoneId, string wopiAction, string userId, String shareId, String fileId, string logId, bool isShareRequest)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, streamId, logId, null, CorrelationId);
            if(string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }
            var request = CreateSfWopiBootStrapperRequest(createUrl, utils.IsShareViewRequest(isShareRequest, wopiAction) ? fileId : streamId, "CHECK_FILE_INFO");
            request = AddAddtionalHeadersForSfWopiBootStrapper(request, fileId, streamId, wopiAction, shareId, isShareRequest);
            Log.DebugFormat("GetBaseFileInfo(). MeldaRix URL is {0}. ZoneId: {1}, wopiAction: {2}, streamId: {3}, shareId: {4}, fileId: {5}, logId: {6}", createUrl, zoneId, wopiAction, streamId, shareId, fileId, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        /// <summary>
        /// No item is involved, so the stream id is null and the request carries no X-WOPI-WopiSrc
        /// header.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetRootContainerAsync(string meldaRixUrl, string zoneId, string userId, string logId)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, null, logId, null, CorrelationId);
            if(string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }
            var request = CreateSfWopiBootStrapperRequest(createUrl, null, "GET_ROOT_CONTAINER");
            Log.DebugFormat("GetRootContainer(). MeldaRix URL is {0}. ZoneId: {1}, logId: {2}", createUrl, zoneId, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, null);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        /// <summary>
        /// Resolves a WopiSrc from a host-native file name. That name is the only request-specific
        /// input and goes in its own header.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetFileWopiSrcAsync(string meldaRixUrl, string zoneId, string userId, string xWopiHostNativeFileName, string logId)
        {
            string createUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, null, logId, null, CorrelationId);
            if(string.IsNullOrWhiteSpace(createUrl))
            {
                return null;
            }
            var request = CreateSfWopiBootStrapperRequest(createUrl, null, "GET_WOPI_SRC_WITH_ACCESS_TOKEN");
            request.Headers.Add("X-WOPI-HostNativeFileName", xWopiHostNativeFileName);
            Log.DebugFormat("GetFileWopiSrc(). MeldaRix URL is {0}. ZoneId: {1}, XWopiHostNativeFileName:{2}, logId: {3}", createUrl, zoneId, xWopiHostNativeFileName, logId);

            string response = await GetSfWopiBootStrapperResponseAsync(request, logId, null);
            if (!string.IsNullOrWhiteSpace(response))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);
            }
            return null;
        }

        #region FileUploadUsingClientSDK
        /// <summary>
        /// Uploads through the client SDK into folderId. The share id is added as a query string on
        /// the parent URL, e.g. "…/Items(f1)?shareid=s9"; if shareId is null, the URL ends with
        /// "shareid=".
        /// </summary>
        public async Task<UploadResponse> UploadUsingClientSDKAsync(string fileName, string title, Stream inputStream, string folderId, string userId, string shareId, string meldaRixUrl, string zoneId, bool overwrite = false)
        {
            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);

            string folderUrl = string.Format("{0}/Items({1})?shareid={2}", urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), folderId, shareId);
            Log.DebugFormat("UploadUsingClientSDKAsync(). MeldaRix URL is {0}. ZoneId: {1}", folderUrl, zoneId);

            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);
            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);

            return await UploadFileAsync(fileName, title, inputStream, folderUrl, client, overwrite);
        }

        /// <summary>
        /// Takes ownership of inputStream: the using block disposes it whether the upload succeeds
        /// or throws. FileSize comes from file.Length, so the stream must support Length, which
        /// non-seekable streams do not.
        /// </summary>
        protected async Task<UploadResponse> UploadFileAsync(string fileName, string title, Stream inputStream, string folderUrl, IMeldaRixClient client, bool overwrite)
        {
            try
            {
                using (Stream file = inputStream)
                {
                    var uploadRequest = new UploadSpecificationRequest
                    {
                        FileName = fileName,
                        Title = title,
                        FileSize = file.Length,
                        Parent = new System.Uri(folderUrl),
                        Tool = "wopi",
                        Overwrite = overwrite
                    };

                    var uploader = client.GetFileUploader(uploadRequest, file);
                    // Copies the client's timeout onto the uploader so a long upload is limited by
                    // the same setting as other client calls.
                    uploader.Config.HttpTimeout = client.Configuration.HttpTimeout;
                    return await uploader.UploadAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error during UploadUsingClientSDKAsync()", ex);
                // The failure is logged here and rethrown with its original stack, so callers
                // still receive the exception.
                throw;
            }
        }

        #endregion

        #region SfWopiBootStrapEndpoints

        /// <summary>
        /// Every bootstrapper call starts here. The body is empty, with ContentLength 0, so all
        /// operation data is carried in headers; the WopiSrc header is left out when itemId is
        /// blank.
        /// </summary>
        private HttpWebRequest CreateSfWopiBootStrapperRequest(string meldaRixApiUrl, string itemId, string operation)
        {
            const string requestType = "POST";
            HttpWebRequest httpWebRequest = WebRequest.CreateHttp(meldaRixApiUrl);
            httpWebRequest.Method = requestType;
            httpWebRequest.Headers.Add("X-WOPI-EcosystemOperation", operation);
            httpWebRequest.Headers.Add(CorrelationIdHeaderName, CorrelationId);
            if (!string.IsNullOrWhiteSpace(itemId))
            {
                httpWebRequest.Headers.Add("X-WOPI-WopiSrc", itemId);
            }
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.ContentLength = 0;
            return httpWebRequest;
        }

        /// <summary>
        /// Adds the file, stream, action and share headers for item-level bootstrapper operations
        /// and returns the same request instance. SKIP_SECURITY_SETTINGS_CHECK, SF_FILE_ID and
        /// SF_STREAM_ID are added on every call, while WOPI_ACTION and SF_SHARE_ID are conditional.
        /// </summary>
        private HttpWebRequest AddAddtionalHeadersForSfWopiBootStrapper(HttpWebRequest request, string fileId, string streamId, string wopiAction, string shareId, bool isShareRequest)
        {
            request.Headers.Add("SKIP_SECURITY_SETTINGS_CHECK", "true");
            request.Headers.Add("SF_FILE_ID", fileId);
            request.Headers.Add("SF_STREAM_ID", streamId);
            if (!string.IsNullOrWhiteSpace(wopiAction))
            {
                request.Headers.Add("WOPI_ACTION", wopiAction);
            }
            if (isShareRequest)
            {
                request.Headers.Add("SF_SHARE_ID", shareId);
            }
            return request;
        }

        /// <summary>
        /// Sends a prepared bootstrapper request and returns the reply text. HttpWebRequest throws
        /// WebException for error statuses, so any non-success reply, network error or read error
        /// ends in the empty-string path that callers turn into null.
        /// </summary>
        private async Task<string> GetSfWopiBootStrapperResponseAsync(HttpWebRequest request, string logId, string streamId)
        {
            try
            {
                // The proxy is applied just before sending, so every builder above goes through
                // the same proxy step.
                MeldaRix.Libraries.StorageCenter.Utils.SetSzcProxy(request);
                var response = (HttpWebResponse)await request.GetResponseAsync();
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
            catch (Exception ex)
            {
                // The error response attached to a WebException is disposed so its connection is
                // released.
                Log.ErrorFormat("GetSfWopiBootStrapperResponse. Exception thrown. logId: {0}, streamId: {1}, exception: {2}", logId, streamId, ex.ToString());
                (ex as WebException)?.Response?.Dispose();
            }
            Log.ErrorFormat("GetSfWopiBootStrapperResponse. Returning empty string. logId: {0}, streamId: {1}", logId, streamId);
            return string.Empty;
        }

        #endregion SfWopiBootStrapEndpoints

        /// <summary>
        /// Creates a link share for one item. It returns null without calling the service when
        /// stream id, owner, URL or zone is blank.
        /// </summary>
        private async Task<Share> CreateShareAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string logId)
        {
            if (string.IsNullOrWhiteSpace(streamId) || string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(meldaRixUrl) || string.IsNullOrWhiteSpace(zoneId))
            {
                Log.InfoFormat($"CreateShare() One or more arguments is null or empty. StreamId: {streamId}, ownerId: {ownerId}, meldaRixUrl: {meldaRixUrl}, zoneId: {zoneId} logId: {logId}");
                return null;
            }

            string urlApi = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            IInternalMeldaRixClient client = GetInternalMeldaRixClient(urlApi);

            string shareUrl = urlApi.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + "/Shares?notify=false";
            Log.Debug($"CreateShare(). MeldaRix File URL is {shareUrl}. streamId: {streamId}, ZoneId: {zoneId}, logId: {logId}");

            // Authentication on this client covers only the share creation; GetItemAsync builds
            // and authenticates its own client for the item lookup.
            client.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            Item item = await GetItemAsync(streamId, ownerId, meldaRixUrl, zoneId);
            // MaxDownloads of -1 together with no login and no user-info requirement produces an
            // open link; UsesStreamIDs matches the stream ids used throughout this class.
            Share share = new Share
            {
                ShareType = ShareType.SkipLink,
                Items = new List<Item>() { item },
                RequireLogin = false,
                RequireUserInfo = false,
                MaxDownloads = -1,
                UsesStreamIDs = true
            };
            return await client.Shares.Create(share, false,false).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Never throws: the result starts as OK and is downgraded by the catch blocks. The zone id
        /// is first completed through Utils.GetCompleteZoneId before the share is created.
        /// </summary>
        public async Task<WopiResponse> GetShareUrlAsync(string streamId, string meldaRixUrl, string userId, string zoneId, string logId)
        {
            WopiResponse response = new WopiResponse();
            response.StatusCode = System.Net.HttpStatusCode.OK;
            try
            {
                var share = await CreateShareAsync(streamId, userId, meldaRixUrl, utils.GetCompleteZoneId(zoneId, null), logId);
                var shareInfo = new ShareInfo
                {
                    ShareUrl = share.Uri
                };
                response.ShareDetails = shareInfo;
                return response;
            }
            catch (ODataException ex)
            {
                // Either of the two not-found messages becomes 404, which CheckWopiResponse turns
                // into a file-unknown reply.
                if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.InfoFormat("GetShareUrl() Item moved or deleted in MeldaRix. StreamId: " + streamId + ", logId: " + logId);
                    response.StatusCode = System.Net.HttpStatusCode.NotFound;
                    return response;
                }
                else
                {
                    Log.ErrorFormat($"MeldaRix OdataException thrown in GetShareUrl() for streamId: {streamId}, logId: {logId}. \nException is {ex.ToString()}");
                    response.ExceptionMessage = ex.Message;
                    // Any other OData error becomes 400 carrying the service message;
                    // CheckWopiResponse still reports it to the WOPI client as a server error.
                    response.StatusCode = System.Net.HttpStatusCode.BadRequest;
                    return response;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat($"Exception thrown in GetShareUrl() for streamId: {streamId}, logId: {logId}. \nException is {ex.ToString()}");
                response.ExceptionMessage = ex.Message;
                response.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                return response;
            }
        }

        /// <summary>
        /// Maps a WopiResponse onto an HTTP reply. A null response, 500 or 400 gives a server
        /// error; 404 gives file-unknown; any other status, including OK, gives an empty 200
        /// message.
        /// </summary>
        public HttpResponseMessage CheckWopiResponse(WopiResponse wopiResponse, string id, string logId)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            if (wopiResponse == null)
            {
                Log.ErrorFormat("wopiResponse is null. Sending back 500 for id - " + id + ", logId: " + logId);
                return WopiHttpResponse.ReturnServerError(responseMessage);
            }
            switch (wopiResponse.StatusCode)
            {
                case System.Net.HttpStatusCode.NotFound:
                    Log.ErrorFormat("Sending back 404 for id - " + id + ", logId: " + logId);
                    return WopiHttpResponse.ReturnFileUnknown(responseMessage);
                case System.Net.HttpStatusCode.InternalServerError:
                case System.Net.HttpStatusCode.BadRequest:
                    Log.ErrorFormat("Sending back 500 for id - " + id + ", logId: " + logId);
                    return WopiHttpResponse.ReturnServerError(responseMessage);
                default:
                    responseMessage.StatusCode = System.Net.HttpStatusCode.OK;
                    return responseMessage;
            }
        }

        /// <summary>
        /// Sets the id that every later request from this instance will carry.
        /// </summary>
        public void SetCorrelationId(string correlationId)
        {
            CorrelationId = correlationId;
        }

        /// <summary>
        /// Creates a fresh client for each call, so authentication set on one call does not carry
        /// over to the next. The HMAC provider is registered each time, and the proxy comes from
        /// OnPremise.GetProxyObject.
        /// </summary>
        private IInternalMeldaRixClient GetInternalMeldaRixClient(string meldaRixApiUrl)
        {
            MeldaRix.Api.Client.Security.Cryptography.HmacSha256Provider.Register();
            var configuration = MeldaRix.Api.Client.Configuration.Default();
            configuration.ProxyConfiguration = OnPremise.GetProxyObject();
            return new InternalMeldaRixClient(meldaRixApiUrl, configuration);
        }
    }
}
