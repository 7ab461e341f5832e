/*
 * Wraps a remote storage API for the WOPI server in two ways. Some methods build an SDK client
 * authenticated per zone and call an Items, Shares or FileLock endpoint. The others POST an empty
 * JSON request to a bootstrapper URL, naming the operation in the X-WOPI-EcosystemOperation
 * header, and deserialize the text reply into a BootStrapOperationsResult. Every bootstrapper call
 * follows the same order: build the URL through utils, return null or empty if it is blank, create
 * the request, optionally add the SF_ headers, then read the reply through
 * GetSfWopiBootStrapperResponseAsync, which turns failures and redirects into an empty string. The
 * CorrelationId property is shared state sent on every outbound call, so SetCorrelationId should
 * run before any operation on an instance.
 */
using log4net;
using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Every method reads CorrelationId at call time, so all calls made through one instance carry
    /// whatever value was set last.
    /// </summary>
    public class ApiHelper : IApiHelper
    {
        private static ILog Log = log4net.LogManager.GetLogger(typeof(ApiHelper));

        /// <summary>
        /// The same header name tags SDK queries, raw download requests and bootstrapper requests,
        /// so one id can be followed across all of them in the logs.
        /// </summary>
        public const string CorrelationIdHeaderName = "CorrelationId";
        public string CorrelationId { get; set; }
        /// <summary>
        /// All API and bootstrapper URLs are built through this object, so it must exist before any
        /// operation runs.
        /// </summary>
        private Utils utils;

        private readonly IConfig _config;

        public ApiHelper(IConfig config)
        {
            _config = config;
            // utils needs the injected config, so it is created here rather than in a field
            // initializer, where _config would not yet be set.
            utils = new Utils(_config);
        }

        /// <summary>
        /// Asks the bootstrapper to take a lock of lockType for lockInfo.OwnerId, with an expiry
        /// taken from config. When the reply is non-empty, it stores the returned SFLockId back
        /// into lockInfo so later update and unlock calls can reuse it. Returns null when the URL
        /// is blank or the reply is empty. When the reply deserializes to null, lockInfo.SfLockId
        /// is overwritten with null and null is returned.
        /// </summary>
        public async Task<BootStrapOperationsResult> LockFileAsync(string streamId, WopiLockInfo lockInfo, string meldaRixUrl, string zoneId, LockType lockType, string fileId, string shareId, string logId)
        {
            // Bootstrap url will be a file url for owner's access.
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl,
                    new CreateBootstrapperUrlRequest(zoneId, lockInfo.OwnerId, streamId, shareId, logId, parentStreamId: null, meldaRixCorrelationId: CorrelationId));
            // A blank bootstrapper URL ends the call before any network traffic, and lockInfo is
            // left untouched.
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var lockingUser = new Principal { Id = lockInfo.OwnerId };
            var fileLock = new FileLock
            {
                LockType = lockType,
                ExpirationTimeInMinutes = _config.LockExpiryTimeInMins,
                Owner = lockingUser
            };

            // The streamId becomes the X-WOPI-WopiSrc header, which identifies the item to lock.
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, streamId, "LOCK");
            // isShareRequest is false and action is null, so only SKIP_SECURITY_SETTINGS_CHECK,
            // SF_FILE_ID and SF_STREAM_ID are added.
            request = AddAdditionalHeadersForSfWopiBootStrapper(request, fileId, streamId, null, null, false);
            // The request body is empty (ContentLength 0), so the lock description travels as
            // compact JSON in a header named LOCK.
            request.Headers.Add("LOCK", SafeJsonConverter.Serialize(fileLock, Newtonsoft.Json.Formatting.None));

            Log.DebugFormat("LockFile(). MeldaRix File URL is {0}. ZoneId: {1}, LockType: {2}, fileId: {3}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), zoneId, lockType, fileId);
            var sfLockResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(sfLockResponse))
            {
                BootStrapOperationsResult result = null;
                result = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(sfLockResponse);
                if (result == null)
                {
                    Log.Debug("SF lock operation returned an invalid response.");
                }
                // The null-conditional keeps a null result from throwing, and any earlier SfLockId
                // is always replaced, even by null.
                lockInfo.SfLockId = result?.SFLockId;
                return result;
            }

            return null;
        }

        /// <summary>
        /// Reads one share by id through the SDK and expands its Creator, acting as userId in the
        /// given zone. SDK errors propagate to the caller.
        /// </summary>
        public async Task<Share> GetShareAsync(string streamId, string shareId, string meldaRixUrl, string zoneId, string userId, string logId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            // TrimEnd removes any trailing slashes or backslashes, so an apiUrl ending in "api/"
            // or "api\" both yield "api/Shares(s1)" for shareId s1 rather than a doubled
            // separator.
            var url = $"{(apiUrl.TrimEnd('\\', '/'))}/Shares({shareId})";
            Log.DebugFormat("GetShareAsync(). MeldaRix Share URL is {0}. StreamId: {1}, ZoneId: {2}, userId: {3}, LogId: {4}", LogRedaction.RedactUrl(url), streamId, zoneId, userId, logId);
            // The client authenticates with the zone id and the bot zone secret from config, on
            // behalf of userId. Each call builds its own client, so this setting never leaks
            // between calls.
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);
            return await sfClient.Shares.Get(new Uri(url)).Expand("Creator").AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes an existing lock, identified by sfLockId, for ownerId and resets its expiry to
        /// the configured minutes. Nothing is returned, and SDK failures propagate.
        /// </summary>
        public async Task UpdateFileLockAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, LockType lockType)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("UpdateFileLock(). MeldaRix File URL is {0}. ZoneId: {1}, LockType: {2}", LogRedaction.RedactUrl(fileUrl), zoneId, lockType);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var lockingPrincipal = new Principal { Id = ownerId };
            var lockToUpdate = new FileLock {
                LockType = lockType,
                LockId = sfLockId,
                ExpirationTimeInMinutes = _config.LockExpiryTimeInMins,
                Owner = lockingPrincipal
            };
            await sfClient.FileLock.UpdateByItem(new Uri(fileUrl), lockToUpdate).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches item metadata for streamId as ownerId. CreateShareAsync uses it to get the Item
        /// it puts into a new share.
        /// </summary>
        public async Task<Item> GetItemAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("GetItem(). MeldaRix File URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            return await sfClient.Items.Get(new Uri(fileUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Releases a lock through the bootstrapper by sending sfLockId in an UNLOCK header.
        /// Returns the parsed reply, or null when the URL is blank or the reply is empty. Unlike
        /// LockFileAsync, it has no lock object to update.
        /// </summary>
        public async Task<BootStrapOperationsResult> UnlockFileAsync(string streamId, string sfLockId, string ownerId, string meldaRixUrl, string zoneId, string fileId, string shareId, string logId)
        {
            //Bootstrap url will be a file url for owner's access
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl,
                    new CreateBootstrapperUrlRequest(zoneId, ownerId, streamId, shareId, logId, parentStreamId: null, meldaRixCorrelationId: CorrelationId));
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, streamId, "UNLOCK");
            request = AddAdditionalHeadersForSfWopiBootStrapper(request, fileId, streamId, null, null, false);
            request.Headers.Add("UNLOCK", sfLockId);
            Log.DebugFormat("UnlockFile(). MeldaRix File URL is {0}. ZoneId: {1}, streamId: {2}, fileId: {3}, logId: {4}", 
                LogRedaction.RedactUrl(sfBootStrapperApiUrl), zoneId, streamId, fileId, logId);
            var sfUnlockResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(sfUnlockResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(sfUnlockResponse);
            }
            return null;
        }

        /// <summary>
        /// Reads the current lock on the item through the SDK FileLock endpoint. Whatever the SDK
        /// returns, including a missing lock, is passed through unchanged.
        /// </summary>
        public async Task<FileLock> GetFileLockAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("GetFileLock(). MeldaRix File URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            var fileLock = await sfClient.FileLock.GetByItem(new Uri(fileUrl)).
                AddHeader(CorrelationIdHeaderName, CorrelationId).
                ExecuteAsync().ConfigureAwait(false);
            return fileLock;
        }

        /// <summary>
        /// Only Name is set on the update payload, so this call amounts to a rename of the item at
        /// streamId. It returns the item as the API reports it after the update.
        /// </summary>
        public async Task<Item> UpdateItemDetailsAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string newName)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("UpdateItemDetails(). MeldaRix File URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            var item = new Item { Name = newName };
            var q = sfClient.Items.Update(new Uri(fileUrl), item).AddHeader(CorrelationIdHeaderName, CorrelationId);
            return await q.ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// streamId names the parent item, and the new folder called name is created under it;
        /// fileUrl therefore points at the parent, not at the folder being made.
        /// </summary>
        public async Task<Folder> CreateFolderAsync(string streamId, string name, string meldaRixUrl, string zoneId, string ownerId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("CreateFolder(). MeldaRix Folder URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);
            var folderItem = new Folder { Name = name };
            var q = sfClient.Items.CreateFolder(new Uri(fileUrl), folderItem).AddHeader(CorrelationIdHeaderName, CorrelationId);
            return await q.ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the item at streamId as ownerId; the log text says folder, but the same Items
        /// URL serves any item type.
        /// </summary>
        public async Task DeleteItemAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("DeleteFolder(). MeldaRix Folder URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            await sfClient.Items.Delete(new Uri(fileUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the direct children of the item and expands each child's Zone. Only the Feed
        /// collection of the returned page is passed on.
        /// </summary>
        public async Task<IEnumerable<Item>> EnumerateChildrenAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("EnumerateChildren(). MeldaRix Folder URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var children = await sfClient.Items.GetChildren(url: new Uri(fileUrl)).Expand("Zone").AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
            return children.Feed;
        }

        /// <summary>
        /// Makes a single Get on the item and returns its Path string; no walk up the tree happens
        /// here.
        /// </summary>
        public async Task<string> EnumerateAncestorsAsync(string streamId, string meldaRixUrl, string zoneId, string ownerId)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
            Log.DebugFormat("EnumerateAncestors(). MeldaRix URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(fileUrl), zoneId);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var item = await sfClient.Items.Get(new Uri(fileUrl)).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
            // Return path of the folder containing MeldaRix Link.
            return item.Path;
        }

        /// <summary>
        /// Signs only the path and query of url, not the scheme or host, with HMAC-SHA256 keyed by
        /// the base64-decoded secret, and returns the digest as base64. For a URL whose path is /a
        /// and whose query is ?b=1, the signed text is "/a?b=1". A malformed URL or a non-base64
        /// secret is logged and yields an empty string instead of an exception.
        /// </summary>
        public string HashZoneAuth(string url, string secret)
        {
            try
            {
                var uri = new Uri(url);
                var pathAndQuery = uri.PathAndQuery;

                var encryption = new HMACSHA256(Convert.FromBase64String(secret));
                return Convert.ToBase64String(encryption.ComputeHash(new UTF8Encoding().GetBytes(pathAndQuery)));
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception thrown in HashZoneAuth. url: {0}, Exception: {1}", LogRedaction.RedactUrl(url), LogRedaction.DescribeException(ex));
                return String.Empty;
            }
        }

        /// <summary>
        /// Downloads file content through the SDK as userId. Any exception is logged and turned
        /// into a null result, so callers must check for null rather than catch.
        /// </summary>
        public async Task<Stream> GetFileAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string logId)
        {
            try
            {
                var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
                var fileUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({streamId})";
                Log.DebugFormat("GetFileAsync(). MeldaRix URL is {0}. ZoneId: {1}, logId: {2}", LogRedaction.RedactUrl(fileUrl), zoneId, logId);
                var sfClient = GetInternalMeldaRixClient(apiUrl);
                sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);
                var downStream = await sfClient.Items.Download(new Uri(fileUrl), true, false, false, false).
                    AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
                return downStream;
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception thrown in GetFileAsync. StreamId: {0}, logId: {1}, Exception: {2}", streamId, logId, LogRedaction.DescribeException(ex) );
                return null;
            }
        }

        /// <summary>
        /// Downloads directly from downloadUrl with a plain GET through the proxy set by
        /// SetSzcProxy. The URL is audited before the request and again on the response. The
        /// response stream is handed to the caller, who owns and must dispose it.
        /// </summary>
        public async Task<Stream> GetFileStreamFromSCAsync(string streamId, string downloadUrl, string logId)
        {
            Log.DebugFormat("GetFileStreamFromSCAsync(). streamId: {0}, downloadUrl: {1}, logId: {2}", streamId, LogRedaction.RedactUrl(downloadUrl), logId);
            LogDownloadUrlAudit("initial", downloadUrl, streamId, logId);

            // Automatic redirects are not switched off here, unlike bootstrapper requests, so the
            // response audit compares the final URI with the requested one.
            var request = WebRequest.CreateHttp(downloadUrl);
            request.Method = "GET";
            request.Headers.Add(CorrelationIdHeaderName, CorrelationId);
            Libraries.StorageCenter.Utils.SetSzcProxy(request);
            try
            {
                var response = (HttpWebResponse) await request.GetResponseAsync();
                LogDownloadResponseAudit(request, response, streamId, logId);
                return response.GetResponseStream();
            }
            catch (WebException wex)
            {
                // A WebException for an HTTP error status still carries the response, so its
                // status and final URL can be audited before rethrowing.
                var failedResponse = wex.Response as HttpWebResponse;
                if (failedResponse != null)
                {
                    LogDownloadResponseAudit(request, failedResponse, streamId, logId);
                }
                else
                {
                    // No response means the request never got an HTTP reply, so only the
                    // WebExceptionStatus can be logged.
                    Log.WarnFormat("WopiDownloadAudit. phase: response, outcome: no response, status: {0}, streamId: {1}, logId: {2}", wex.Status, streamId, logId);
                }

                // The bare throw keeps the original stack trace, so callers see the same
                // WebException.
                throw;
            }
        }

        /// <summary>
        /// Audits a completed response. urlChanged is true when the final URI differs from the
        /// requested one, for example after a followed redirect; it is false when they match, and
        /// null when ResponseUri is absent.
        /// </summary>
        private void LogDownloadResponseAudit(HttpWebRequest request, HttpWebResponse response, string streamId, string logId)
        {
            var responseUri = response.ResponseUri;
            bool? urlChanged = responseUri != null ? (bool?) !request.RequestUri.Equals(responseUri) : null;
            LogDownloadUrlAudit("response", responseUri != null ? responseUri.ToString() : null, streamId, logId,
                (int) response.StatusCode, urlChanged);
        }

        /// <summary>
        /// Classifies a download URL for the audit log. It warns if the URL is not https, is not a
        /// candidate host, or contains user info, and logs at Info otherwise. For example, a plain
        /// http URL on port 80 gets https false and is logged as a warning. A URL that fails to
        /// parse, or has a scheme other than http or https, marks every flag false, logs the port
        /// as "unknown" and always warns.
        /// </summary>
        private void LogDownloadUrlAudit(string phase, string url, string streamId, string logId,
            int? statusCode = null, bool? urlChanged = null)
        {
            Uri downloadUri;
            var urlParsed = Uri.TryCreate(url, UriKind.Absolute, out downloadUri) &&
                (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps);
            var isHttps = urlParsed && downloadUri.Scheme == Uri.UriSchemeHttps;
            // The host check runs against the configured trusted domains and storage center URL,
            // and only for URLs that parsed.
            var isCandidateHost = urlParsed &&
                WopiOutboundUrlPolicy.IsCandidateDownloadHost(downloadUri, _config.TrustedDomains, _config.StorageCenterUrl);
            var hasUserInfo = urlParsed && !string.IsNullOrEmpty(downloadUri.UserInfo);
            var portText = urlParsed ? downloadUri.Port.ToString() : "unknown";
            // Only the redacted form of the URL reaches the log; the flags above are computed from
            // the unredacted URI.
            var redactedUrl = LogRedaction.RedactUrl(url);

            var message = "WopiDownloadAudit. phase: {0}, origin: {1}, port: {2}, https: {3}, candidateHost: {4}, userInfo: {5}, httpStatus: {6}, urlChanged: {7}, streamId: {8}, logId: {9}";
            // In the initial phase, statusCode and urlChanged are still null and appear empty in
            // the message.
            var args = new object[] { phase, redactedUrl, portText, isHttps, isCandidateHost, hasUserInfo, statusCode, urlChanged, streamId, logId };

            if (!isHttps || !isCandidateHost || hasUserInfo)
            {
                Log.WarnFormat(message, args);
            }
            else
            {
                Log.InfoFormat(message, args);
            }
        }

        /// <summary>
        /// The bootstrapper URL is built from both parentStreamId and newStreamId, while WopiSrc
        /// names newStreamId. The raw reply text is returned unparsed, and it is empty on any
        /// failure or redirect. No SF_ headers are added.
        /// </summary>
        public async Task<string> GetNewAccessTokenAsync(string parentStreamId, string meldaRixUrl, string zoneId, string newStreamId, string userId, string logId)
        {
            // ParentStreamId will be used for getting new access token for SC
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, newStreamId, logId, parentStreamId, CorrelationId);
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return string.Empty;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, newStreamId, "GET_NEW_ACCESS_TOKEN");
            Log.DebugFormat("GetNewAccessToken(). MeldaRix URL is {0}. newStreamId: {1}, logId: {2}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), newStreamId, logId);
            return await GetSfWopiBootStrapperResponseAsync(request, logId, parentStreamId);
        }

        /// <summary>
        /// Requests download info for the item. When utils.IsShareViewRequest(isShareRequest,
        /// action) holds, WopiSrc names fileId; otherwise it names streamId. WOPI_ACTION is sent
        /// when action is non-blank, and SF_SHARE_ID only when isShareRequest is set. Returns null
        /// on a blank URL or an empty reply.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetDownloadInfoAsync(string streamId, string meldaRixUrl, string zoneId, string action, string userId, string shareId, string fileId, string logId, bool isShareRequest)
        {
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, streamId, logId, default, CorrelationId);
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, utils.IsShareViewRequest(isShareRequest, action) ? fileId : streamId, "GET_DOWNLOAD_INFO");
            request = AddAdditionalHeadersForSfWopiBootStrapper(request, fileId, streamId, action,shareId, isShareRequest);
            Log.DebugFormat("GetDownloadInfo(). MeldaRix URL is {0}. streamId: {1}, wopiAction: {2}, shareId: {3}, fileId: {4}, logId: {5}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), streamId, action, shareId, fileId, logId);
            var downloadInfoResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(downloadInfoResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(downloadInfoResponse);
            }
            return null;
        }

        /// <summary>
        /// Here the caller's isShareViewRequest flag decides between fileId and streamId for
        /// WopiSrc, instead of utils. Passing string.Empty as the action means no WOPI_ACTION
        /// header is sent.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetFileHashAsync(string streamId, string meldaRixUrl, string zoneId, string userId, string shareId,string fileId, string logId, bool isShareRequest, bool isShareViewRequest)
        {
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl,
                    new CreateBootstrapperUrlRequest(zoneId, userId, streamId, shareId, logId, parentStreamId: null, meldaRixCorrelationId: CorrelationId));
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, isShareViewRequest ? fileId : streamId, "GET_FILE_HASH");
            request = AddAdditionalHeadersForSfWopiBootStrapper(request, fileId, streamId,string.Empty, shareId, isShareRequest);
            Log.DebugFormat("GetFileHash(). MeldaRix URL is {0}. streamId: {1}, shareId: {2}, fileId: {3}, logId: {4}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), streamId, shareId, fileId, logId);
            var fileHashResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(fileHashResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(fileHashResponse);
            }
            return null;
        }

        /// <summary>
        /// Sends CHECK_FILE_INFO, choosing WopiSrc and headers the same way as
        /// GetDownloadInfoAsync, and returns the parsed reply or null.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetBaseFileInfoAsync(string streamId, string meldaRixUrl, string zoneId, string wopiAction, string userId,string shareId, string fileId, string logId, bool isShareRequest)
        {
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, streamId, logId, default, CorrelationId);
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, utils.IsShareViewRequest(isShareRequest, wopiAction) ? fileId : streamId, "CHECK_FILE_INFO");
            request = AddAdditionalHeadersForSfWopiBootStrapper(request, fileId, streamId, wopiAction, shareId, isShareRequest); 
            Log.DebugFormat("GetBaseFileInfo(). MeldaRix URL is {0}. ZoneId: {1}, wopiAction: {2}, streamId: {3}, shareId: {4}, fileId: {5}, logId: {6}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), zoneId, wopiAction, streamId, shareId, fileId, logId);
            var baseFileInfoResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, streamId);
            if (!string.IsNullOrWhiteSpace(baseFileInfoResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(baseFileInfoResponse);
            }
            return null;
        }

        /// <summary>
        /// No item is involved, so itemId is null and CreateSfWopiBootStrapperRequest leaves out
        /// the X-WOPI-WopiSrc header. The streamId passed for logging is also null.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetRootContainerAsync(string meldaRixUrl, string zoneId, string userId, string logId)
        {
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, default(string), logId, default, CorrelationId);
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, null, "GET_ROOT_CONTAINER");
            Log.DebugFormat("GetRootContainer(). MeldaRix URL is {0}. ZoneId: {1}, logId: {2}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), zoneId, logId);
            var baseFileInfoResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, null);
            if (!string.IsNullOrWhiteSpace(baseFileInfoResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(baseFileInfoResponse);
            }
            return null;
        }

        /// <summary>
        /// The file is identified only by the X-WOPI-HostNativeFileName header, since no WopiSrc is
        /// sent. The parsed reply is returned, or null when the URL is blank or the reply is empty.
        /// </summary>
        public async Task<BootStrapOperationsResult> GetFileWopiSrcAsync(string meldaRixUrl, string zoneId, string userId, string xWopiHostNativeFileName, string logId)
        {
            var sfBootStrapperApiUrl = utils.CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, zoneId, userId, default(string), logId, default, CorrelationId);
            if (string.IsNullOrWhiteSpace(sfBootStrapperApiUrl)) return null;
            var request = CreateSfWopiBootStrapperRequest(sfBootStrapperApiUrl, null, "GET_WOPI_SRC_WITH_ACCESS_TOKEN");
            request.Headers.Add("X-WOPI-HostNativeFileName", xWopiHostNativeFileName);
            Log.DebugFormat("GetFileWopiSrc(). MeldaRix URL is {0}. ZoneId: {1}, logId: {2}", LogRedaction.RedactUrl(sfBootStrapperApiUrl), zoneId, logId);
            var baseFileInfoResponse = await GetSfWopiBootStrapperResponseAsync(request, logId, null);
            if (!string.IsNullOrWhiteSpace(baseFileInfoResponse))
            {
                return SafeJsonConverter.Deserialize<BootStrapOperationsResult>(baseFileInfoResponse);
            }
            return null;
        }

        /// <summary>
        /// Uploads into folderId as userId. shareId rides in the parent folder URL's query, so
        /// folder f1 with share s1 gives "Items(f1)?shareid=s1".
        /// </summary>
        public async Task<UploadResponse> UploadUsingClientSDKAsync(string fileName, 
            string title, Stream inputStream, string folderId, string userId, string shareId, string meldaRixUrl, string zoneId, bool overwrite = false)
        {
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var folderUrl = $"{(apiUrl.TrimEnd('\\', '/'))}/Items({folderId})?shareid={shareId}";
            Log.DebugFormat("UploadUsingClientSDKAsync(). MeldaRix URL is {0}. ZoneId: {1}", LogRedaction.RedactUrl(folderUrl), zoneId);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, userId);

            return await UploadFileAsync(fileName, title, inputStream, folderUrl, sfClient, overwrite);
        }

        /// <summary>
        /// Builds an upload specification from the stream's Length and the parent folder URL, then
        /// runs the SDK uploader with the client's HTTP timeout. inputStream is always disposed,
        /// whether the upload succeeds or fails, and the stream must support Length. Errors are
        /// logged and rethrown.
        /// </summary>
        protected async Task<UploadResponse> UploadFileAsync(string fileName, string title, Stream inputStream, string folderUrl, IMeldaRixClient client, bool overwrite)
        {
            try
            {
                // The using block takes ownership of the caller's stream, so the caller must not
                // read it after this call.
                using (var stream = inputStream)
                {
                    var uploadSpec = new UploadSpecificationRequest
                    {
                        FileName = fileName,
                        Title = title,
                        FileSize = stream.Length,
                        Parent = new Uri(folderUrl),
                        Tool = "wopi",
                        Overwrite = overwrite
                    };

                    var uploader = client.GetFileUploader(uploadSpec, stream);
                    // Without this line, the uploader would not inherit the client's HTTP timeout,
                    // so it is copied from the client configuration.
                    uploader.Config.HttpTimeout = client.Configuration.HttpTimeout;
                    var upload = await uploader.UploadAsync().
                        ConfigureAwait(false);
                    return upload;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error during UploadUsingClientSDKAsync(). Exception: {0}", LogRedaction.DescribeException(ex));
                throw;
            }
        }

        /// <summary>
        /// Builds the POST that every bootstrapper operation starts from. The operation name goes
        /// in X-WOPI-EcosystemOperation, and itemId goes in X-WOPI-WopiSrc only when non-blank.
        /// </summary>
        private HttpWebRequest CreateSfWopiBootStrapperRequest(string meldaRixApiUrl, string itemId, string operation)
        {
            const string method = "POST";
            var request = WebRequest.CreateHttp(meldaRixApiUrl);
            request.Method = method;
            // Redirects are not followed, so a 3xx reply comes back as the response and
            // GetSfWopiBootStrapperResponseAsync can reject it.
            request.AllowAutoRedirect = false;
            request.Headers.Add("X-WOPI-EcosystemOperation", operation);
            request.Headers.Add(CorrelationIdHeaderName, CorrelationId);
            if (!string.IsNullOrWhiteSpace(itemId))
            {
                request.Headers.Add("X-WOPI-WopiSrc", itemId);
            }
            request.ContentType = "application/json";
            // The body is always empty; every input travels in headers, which is why callers add
            // lock data and ids as headers.
            request.ContentLength = 0;
            return request;
        }

        /// <summary>
        /// Adds the file and stream ids to a bootstrapper request. WOPI_ACTION is added only for a
        /// non-blank action, and SF_SHARE_ID only when isShareRequest is set. It changes and
        /// returns the same request instance.
        /// </summary>
        private HttpWebRequest AddAdditionalHeadersForSfWopiBootStrapper(HttpWebRequest request, string fileId, string streamId,
            string wopiAction, string shareId, bool isShareRequest)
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
        /// Sends a bootstrapper request and returns the body text. Every failure path yields an
        /// empty string instead of an exception, so callers test for blank. That covers a 3xx
        /// redirect, an exception from an error status or a lost connection, and a failed read.
        /// </summary>
        private async Task<string> GetSfWopiBootStrapperResponseAsync(HttpWebRequest request, string logId, string streamId)
        {
            try
            {
                Libraries.StorageCenter.Utils.SetSzcProxy(request);
                var response = await (request.GetResponseAsync());
                using (var httpResponse = (HttpWebResponse)response)
                {
                    var statusCode = (int)httpResponse.StatusCode;
                    // The range covers only redirects: 302 returns empty, while 200 falls through
                    // to reading the body.
                    if (statusCode >= 300 && statusCode < 400)
                    {
                        Log.ErrorFormat("GetSfWopiBootStrapperResponse. Redirect rejected. logId: {0}, streamId: {1}, status: {2}", logId, streamId, statusCode);
                        return String.Empty;
                    }

                    using (var reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        return await reader.ReadToEndAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error response held by a WebException is disposed after logging so its
                // connection is released.
                Log.ErrorFormat("GetSfWopiBootStrapperResponse. Exception thrown. logId: {0}, streamId: {1}, Exception: {2}", logId, streamId, LogRedaction.DescribeException(ex));
                (ex as WebException)?.Response?.Dispose();
            }
            // This point is reached only after the catch block; success and redirect paths return
            // earlier.
            Log.ErrorFormat("GetSfWopiBootStrapperResponse. Returning empty string. logId: {0}, streamId: {1}", logId, streamId);
            return String.Empty;
        }

        /// <summary>
        /// Returns null without any call when any of the four required arguments is blank.
        /// Otherwise it fetches the item through GetItemAsync, which builds its own client, then
        /// creates a send-type share. The share needs no login or user info, uses stream ids, and
        /// has MaxDownloads -1.
        /// </summary>
        private async Task<Share> CreateShareAsync(string streamId, string ownerId, string meldaRixUrl, string zoneId, string logId)
        {
            if ((String.IsNullOrWhiteSpace(streamId)) || (String.IsNullOrWhiteSpace(ownerId)) || (String.IsNullOrWhiteSpace(meldaRixUrl)) || (String.IsNullOrWhiteSpace(zoneId)))
            {
                Log.InfoFormat($"CreateShare() One or more arguments is null or empty. StreamId: {streamId}, ownerId: {ownerId}, meldaRixUrl: {LogRedaction.RedactUrl(meldaRixUrl)}, zoneId: {zoneId} logId: {logId}");
                return null;
            }
            var apiUrl = utils.CreateMeldaRixApiUrl(meldaRixUrl);
            var sfClient = GetInternalMeldaRixClient(apiUrl);
            // notify=false is sent in the query so that creating the share is requested without a
            // notification.
            var url = $"{(apiUrl.TrimEnd('\\', '/'))}/Shares?notify=false";
            Log.Debug($"CreateShare(). MeldaRix File URL is {LogRedaction.RedactUrl(url)}. streamId: {streamId}, ZoneId: {zoneId}, logId: {logId}");
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, _config.BotZoneSecret, null, ownerId);

            var item = await GetItemAsync(streamId, ownerId, meldaRixUrl, zoneId);

            var share = new Share()
            {
                ShareType = ShareType.Send,
                Items = new List<Item>() { item },
                RequireLogin = false,
                RequireUserInfo = false,
                MaxDownloads = -1,
                UsesStreamIDs = true
            };

            return await sfClient.Shares.Create(share).AddHeader(CorrelationIdHeaderName, CorrelationId).ExecuteAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a share for the item and maps the outcome to a WopiResponse. Success gives OK
        /// with ShareDetails. An OData not-found message gives NotFound, any other ODataException
        /// gives BadRequest with the message, and any other exception gives InternalServerError.
        /// Blank arguments make CreateShareAsync return null, and reading Uri then lands in the
        /// general catch, giving InternalServerError.
        /// </summary>
        public async Task<WopiResponse> GetShareUrlAsync(string streamId, string meldaRixUrl, string userId, string zoneId, string logId)
        {
            var wopiResponse = new WopiResponse
            {
                StatusCode = HttpStatusCode.OK
            };
            try
            {
                // The zone id is expanded through utils before it is used for the share.
                var completeZoneId = utils.GetCompleteZoneId(zoneId);
                var shareResult = await this.CreateShareAsync(streamId, userId, meldaRixUrl, completeZoneId, logId);
                var shareInfo = new ShareInfo()
                {
                    ShareUrl = shareResult.Uri
                };
                wopiResponse.ShareDetails = shareInfo;
                return wopiResponse;
            }
            catch (ODataException ox)
            {
                // Not-found is detected by matching either of two message texts; any other wording
                // falls to the BadRequest branch.
                if (ox.Message.Contains("Item not found") || ox.Message.Contains("The item that you requested could not be found in the system"))
                {
                    Log.InfoFormat("GetShareUrl() Item moved or deleted in MeldaRix. StreamId: " + streamId + ", logId: " + logId);
                    wopiResponse.StatusCode = HttpStatusCode.NotFound;
                    return wopiResponse;
                }
                else
                {
                    Log.ErrorFormat($"MeldaRix OdataException thrown in GetShareUrl() for streamId: {streamId}, logId: {logId}. Exception: {LogRedaction.DescribeException(ox)}");
                    wopiResponse.ExceptionMessage = ox.Message;
                    wopiResponse.StatusCode = HttpStatusCode.BadRequest;
                    return wopiResponse;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat($"Exception thrown in GetShareUrl() for streamId: {streamId}, logId: {logId}. Exception: {LogRedaction.DescribeException(ex)}");
                wopiResponse.ExceptionMessage = ex.Message;
                wopiResponse.StatusCode = HttpStatusCode.InternalServerError;
                return wopiResponse;
            }
        }

        /// <summary>
        /// Turns a WopiResponse into an HTTP reply. Null, BadRequest and InternalServerError all
        /// become a server error, NotFound becomes a file-unknown reply, and every other status
        /// becomes an empty 200. So the BadRequest from GetShareUrlAsync reaches the client as a
        /// server error.
        /// </summary>
        public HttpResponseMessage CheckWopiResponse(WopiResponse wopiResponse, string id, string logId)
        {
            var httpResponseMessage = new HttpResponseMessage();
            if (wopiResponse == null)
            {
                Log.ErrorFormat("wopiResponse is null. Sending back 500 for id - " + id + ", logId: " + logId);
                return WopiHttpResponse.ReturnServerError(httpResponseMessage);
            }

            switch (wopiResponse.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    Log.ErrorFormat("Sending back 404 for id - " + id + ", logId: " + logId);
                    return WopiHttpResponse.ReturnFileUnknown(httpResponseMessage);
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.InternalServerError:
                    Log.ErrorFormat("Sending back 500 for id - " + id + ", logId: " + logId);
                    return WopiHttpResponse.ReturnServerError(httpResponseMessage);
                default:
                    {
                        httpResponseMessage.StatusCode = HttpStatusCode.OK;
                        return httpResponseMessage;
                    }
            }
        }

        /// <summary>
        /// Sets the id that every later call on this instance sends in the CorrelationId header.
        /// </summary>
        public void SetCorrelationId(string correlationId)
        {
            CorrelationId = correlationId;
        }

        /// <summary>
        /// Builds a fresh client for each operation, with a proxy from OnPremise and logging
        /// limited to Error and Fatal without full responses, cookies, headers or personal data.
        /// The HMAC provider is registered on every call before the client is created.
        /// </summary>
        private IInternalMeldaRixClient GetInternalMeldaRixClient(string meldaRixApiUrl)
        {
            HmacSha256Provider.Register();
            var myConfig = Api.Client.Configuration.Default();
            myConfig.ProxyConfiguration = OnPremise.GetProxyObject();
            myConfig.LogFullResponse = false;
            myConfig.LogCookiesAndHeaders = false;
            myConfig.LogPersonalInformation = false;
            myConfig.Logger = new MeldaRixClientLogger(Api.Client.Logging.LogLevel.Error | Api.Client.Logging.LogLevel.Fatal);
            var client = new InternalMeldaRixClient(meldaRixApiUrl, myConfig);
            // The default executor from the factory is wrapped, so every SDK request on this
            // client goes through WopiControlPlaneRequestExecutor.
            client.RegisterRequestExecutor(new WopiControlPlaneRequestExecutor(Api.Client.Requests.Executors.RequestExecutorFactory.GetRequestExecutor()));
            return client;
        }

    }
}
