/*
 * Serves the WOPI-style file endpoints: file information, lock operations, content upload and
 * content download. All four actions read the per-request fields `baseFileInfo` and `logId`, which
 * must already hold values when an action runs. `CheckFileInfo` may replace `baseFileInfo` with a
 * fresh copy from the backend. Every backend call goes through the `FileService` property, which
 * stamps the current correlation id first. `PerformFileOperation` sends lock-independent
 * operations to `PerformSecondaryOperation`. It handles lock operations itself and records the
 * request's lock id in the shared `lockInfo`.
 */
using log4net;
using MeldaRix.Api.Client.Models;
using MeldaRix.Storage.Wopi.Context;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace MeldaRix.Storage.Wopi.Controllers
{
    [WopiActionFilter]
    public partial class FilesController : ApiController
    {
        /// <summary>
        /// Shared service instance; it is read through the `FileService` property rather than
        /// directly, so the correlation id is refreshed before each call.
        /// </summary>
        private readonly FileService _fileService;
        private Server.BusinessLogic.Utils utils;
        /// <summary>
        /// Per-request file and user data. Most accesses dereference it without a null check, so
        /// every action needs it set beforehand. `CheckFileInfo` may swap it for the backend's
        /// copy.
        /// </summary>
        public BaseFileInfo baseFileInfo = null;
        /// <summary>
        /// Mutable lock state for the current request. `PerformFileOperation` and `Contents`
        /// overwrite `OfficeLockId` from the request headers. The LOCK-with-old-lock path swaps in
        /// the old id instead.
        /// </summary>
        private WopiLockInfo lockInfo = new WopiLockInfo();
        private static ILog Log = Operations.Logger.GetLogger(typeof(FilesController));
        public string logId;
        /// <summary>
        /// Both timestamps are taken in UTC when the controller is constructed, so they start out
        /// equal. LOCK passes both to the service; the other operations use only `currentTime`.
        /// </summary>
        private DateTime currentTime = DateTime.Now.ToUniversalTime();
        private DateTime firstRequestTime = DateTime.Now.ToUniversalTime();
        private readonly EcoSystemService _ecoSystemService;

        // New Plumbing Additions
        private readonly IOperationContextService _operationContextService;
        private readonly Server.BusinessLogic.Configuration.IConfig _domainConfig;

        // Secondary operations that can be carried out in parallel
        // https://wopi.readthedocs.io/projects/wopirest/en/latest/concepts.html#wopi-post-operations
        private static readonly HashSet<string> SecondaryOperations = new HashSet<string>
        {
            "GET_LOCK", //GetLock
            "RENAME_FILE", //Rename
            "DELETE", //Delete
            "PUT_RELATIVE", //PutRelativeFile
            "GET_SHARE_URL"//GetShareURL
        };

        /// <summary>
        /// Each read pushes the current correlation id onto the shared `apiHelper`. After
        /// `CheckFileInfo` replaces `baseFileInfo`, later calls therefore carry the new id. A null
        /// `baseFileInfo` sets a null id.
        /// </summary>
        private FileService FileService
        {
            get
            {
                _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);
                return _fileService;
            }
        }

        /// <summary>
        /// Passed by `CheckFileInfo` to `GetHostEmbeddedViewUrl` as the application url.
        /// </summary>
        public string CompleteWopiAppUrl { get; set; }

        /// <summary>
        /// Builds one domain config and gives it to the utils, file service and ecosystem service.
        /// The file service receives null for its three other constructor dependencies.
        /// </summary>
        public FilesController()
        {
            _operationContextService = new OperationContextService();
            _domainConfig = new Configuration.WopiConfig().ToDomainConfig(null);
            utils = new Server.BusinessLogic.Utils(_domainConfig);
            _fileService = new FileService(_domainConfig, null, null, null);
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        #region WOPI Methods
        //https://docs.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/online/files/checkfileinfo
        [AcceptVerbs("GET")]
        [Route("wopi/files/{id}")]
        [Route("wopiserver/wopi/files/{id}")]
        public async Task<HttpResponseMessage> CheckFileInfo(string id)
        {
            // Metrics are logged before any backend work, so calls that fail later are still
            // counted.
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                                                                   .WithUserId(baseFileInfo.UserId)
                                                                   .WithOperation("CheckFileInfo")
                                                                   .WithItemId(id));

            var completeZoneId = utils.GetCompleteZoneId(baseFileInfo?.ZoneId);

            var meldaRixBaseUri = baseFileInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' });

            string shareId = null;
            bool isShareRequest = false;
            // For a share request, `UserId` carries the share id, so it is forwarded as `shareId`
            // rather than as a user id.
            if (utils.IsShareRequest(baseFileInfo.UserName) == true)
            {
                shareId = baseFileInfo.UserId;
                isShareRequest = true;
            }

            // A separate `ApiHelper` is created for this call and given the correlation id by
            // hand, because it does not go through the `FileService` property.
            var apiHelper = new Server.BusinessLogic.Operations.ApiHelper(_domainConfig);
            apiHelper.CorrelationId = baseFileInfo?.MeldaRixCorrelationId;

            // The tuple is used as follows: `Item1` is a flag, `Item2` is a user id that replaces
            // `UserId` in some cases, and `Item3` is text inside `UserInfo` that may be swapped
            // for a display name.
            var userInfoForDecryption = utils.ExtractUserInfo(baseFileInfo.UserInfo);
            bool isShareEdit = utils.IsShareEditRequest(isShareRequest, baseFileInfo.WopiAction); //IsShareEditRequest        
            // On a share edit, `UserId` holds the share id, so the real user id comes from the
            // decoded user info instead.
            string userId = isShareEdit == true ? userInfoForDecryption.Item2 : baseFileInfo.UserId;

            // Returns refreshed file info, an access token and a host context. Each of these is
            // read with null-conditionals below.
            var bootStrapOperationsResult = await apiHelper.GetBaseFileInfoAsync(id, meldaRixBaseUri, completeZoneId, baseFileInfo.WopiAction, userId: userId, shareId: shareId, baseFileInfo.FileId, logId, isShareRequest).ConfigureAwait(continueOnCapturedContext: false);

            // If the backend returns nothing usable, the request continues with the incoming
            // `baseFileInfo` instead of failing.
            if (bootStrapOperationsResult?.BaseFileInfo != null)
            {
                baseFileInfo = bootStrapOperationsResult.BaseFileInfo;
            }
            else
            {
                Log.Error($"CheckFileInfo - null response or BFI object from GetBaseFileInfo, trying to continue with original BFI. streamId: {id}, userId: {userId}, shareId: {shareId}");
            }

            // A missing token is only logged; the null or empty value is still passed into the
            // embedded view url.
            var accessToken = bootStrapOperationsResult?.BootStrapAccessTokenInfo?.AccessTokenInfo?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                Log.Error($"CheckFileInfo - access_token returned from GetBaseFileInfo() is null. streamId: {id}.");
            }

            // Get the WOPI url from ADMIN
            string hostEmbeddedViewUrl = FileService.GetHostEmbeddedViewUrl(CompleteWopiAppUrl, accessToken, FileService.GetWopiSrcUrl(id), id, logId);

            // A preview request with no user name gets a generic display name. `UserInfo` is
            // re-extracted here because `baseFileInfo` may have been replaced above. The old name
            // text is replaced only when `Item3` is non-blank.
            if (string.IsNullOrEmpty(baseFileInfo.UserName))
            {
                if (FileAction.PreviewInBrowser.ToString().Equals(baseFileInfo.WopiAction, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    baseFileInfo.UserName = "MeldaRix Share User";
                    userInfoForDecryption = utils.ExtractUserInfo(baseFileInfo.UserInfo);
                    baseFileInfo.UserInfo = !string.IsNullOrWhiteSpace(userInfoForDecryption.Item3) ? baseFileInfo.UserInfo.Replace(userInfoForDecryption.Item3, "MeldaRix Share User") : baseFileInfo.UserInfo;
                }
            }

            // When the `DownloadFileFromSC` setting is true, no download url is offered and the
            // url is left empty.
            var downloadUrl = Wopi.Configuration.WopiConfigProvider.DownloadFileFromSC == true ? string.Empty : utils.CreateMeldaRixDownloadApiUrl(id, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, Wopi.Configuration.WopiConfigProvider.BotId, baseFileInfo.MeldaRixCorrelationId);

            // Preview requests build the file url from `FileId`; every other action uses the
            // stream id from the route.
            var transactionId = FileAction.PreviewInBrowser.ToString().Equals(baseFileInfo.WopiAction, System.StringComparison.CurrentCultureIgnoreCase) ? baseFileInfo.FileId : id;
            // An empty file url is returned when download and print are blocked.
            var fileUrl = baseFileInfo.BlockDownloadAndPrint ? string.Empty : utils.CreateMeldaRixDownloadApiUrl(transactionId, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, Wopi.Configuration.WopiConfigProvider.BotIdSendNotifications, baseFileInfo.MeldaRixCorrelationId);

            // This host rewrite runs after both download urls are built, so those urls keep the
            // original host and only the converter sees the rewritten one.
            baseFileInfo.MeldaRixUrl = baseFileInfo.MeldaRixUrl.Replace(".sf-api", ".meldarix");

            // The permitted operations list is fixed to "ReadOnly", and no share url or refresh
            // token is supplied.
            var responseModel = SFToWopiConverter.CreateWopiFileFromRawFileData(id, downloadUrl, fileUrl, baseFileInfo, permittedOperations: new List<string> { "ReadOnly" }, fileShareUrl: null, meldaRixRefreshTokenForW365CC: null, bootStrapOperationsResult?.SFHostContext);

            responseModel.HostEmbeddedViewUrl = hostEmbeddedViewUrl;

            //Disable License check of files for whitelisted subdomains
            if (Wopi.Configuration.WopiConfigProvider.WhitelistedSubdomains.Split(';').Contains(baseFileInfo.MeldaRixSubDomain, StringComparer.OrdinalIgnoreCase))
            {
                Log.InfoFormat("Subdomain is whitelisted. Disabling O365 license checek. Id: {0}, LogId: {1}, SubDomain: {2}", id, logId, baseFileInfo.MeldaRixSubDomain);
                responseModel.LicenseCheckForEditIsEnabled = false;
            }

            // The three debug lines record file, account and user details for tracing a single
            // stream id.
            Log.Debug("File details for StreamId: " + id + "--> "+ "FileId: " + baseFileInfo.FileId + ", FileHash: " + responseModel.Version + ", FileSize: " + baseFileInfo.FileSizeInBytes + ", FileUrl: " + responseModel.FileUrl + @". DownloadUrl: " + responseModel.DownloadUrl + ", " + $"FolderId: {baseFileInfo.FolderId}, WopiAction: {baseFileInfo.WopiAction}, LogId: {logId}, HostEditUrl: {responseModel.HostEditUrl}, HostViewUrl: {responseModel.HostViewUrl}, ZoneId: {baseFileInfo.ZoneId}");
            Log.Debug("Account details for StreamID: " + $"{id}--> {"\n\tSupportsCICO: "}{baseFileInfo.SupportsCICO}, SFSubDomain: {baseFileInfo.MeldaRixSubDomain}, MeldaRixControlPlane: {baseFileInfo.MeldaRixControlPlane}, " + $"{"BlockDownloadAndPrint: "}{baseFileInfo.BlockDownloadAndPrint}, CoauthEnabledAccount: {baseFileInfo.CoauthEnabled}, ServerSupportsCoauth: {Wopi.Configuration.WopiConfigProvider.CoauthEnabled}, LogId: {logId}");
            Log.Debug("User details for StreamID: " + $"{id}--> {"\n\tUserId: "}{baseFileInfo.UserId}, CanUserEdit: {baseFileInfo.CanUserEdit}, " + $"{"CanUserRename: "}{baseFileInfo.CanUserRename}, LogId: {logId}");

            // The converted model is serialized into a 200 response.
            return Request.CreateResponse(HttpStatusCode.OK, responseModel);
        }

        //https://docs.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/puttableandposttable
        [AcceptVerbs("POST")]
        [Route("wopi/files/{id}")]
        [Route("wopiserver/wopi/files/{id}")]
        public async Task<HttpResponseMessage> PerformFileOperation(string id)
        {
            // The id is validated before `baseFileInfo` or any header is touched, so malformed ids
            // get 400 without any backend calls.
            if (string.IsNullOrWhiteSpace(id) || !Server.BusinessLogic.Utils.FileIdRegex.IsMatch(id))//Adding a regex to validate file id. This was added as there seems to be an issue around quotes at the begining throwing errors. We don't want these values to be passed around
                return WopiHttpResponse.ReturnBadRequest(Request.CreateResponse(), "Invalid FileId");

            // The context carries the parsed WOPI headers, including the override and the lock id
            // used below.
            var context = _operationContextService.Get(Request)
                                                                  .WithUserId(baseFileInfo.UserId)
                                                                  .WithItemId(id);           

            // A request with no override header falls through to the final else and gets 500.
            if (!string.IsNullOrWhiteSpace(context.WopiOverride))
            {
                context.WithOperation(context.WopiOverride);
                // Some of the operations are independent of file content or metadata, we need not wait to write the file contents while doing these operations
                if (SecondaryOperations.Contains(context.WopiOverride))
                {
                    // Secondary operations return here, before the lock-id check and before
                    // metrics are logged in this method.
                    return await PerformSecondaryOperation(context).ConfigureAwait(continueOnCapturedContext: false);
                }

                var response = Request.CreateResponse();
                // `PUT_USER_INFO` is answered as unsupported. The check comes before the lock-id
                // check, so the request needs no lock header.
                if (context.WopiOverride == "PUT_USER_INFO")
                {
                    Log.Info(@"PerformFileOperation() called for operation " + context.WopiOverride + ", streamId - " + id + ", LogId: " + logId);
                    return WopiHttpResponse.ReturnUnsupported(response);
                }

                // Every remaining operation needs a lock id; a missing or blank one returns 400.
                if (string.IsNullOrWhiteSpace(context.OfficeLockId))
                {
                    Log.Error("OfficeLockId is null in PerformFileOperation() for streamId: " + id + ". \nOperation requested is " + context.WopiOverride);
                    return WopiHttpResponse.ReturnBadRequest(response, "X-WOPI-Lock was not provided or was empty");
                }

                // Stored on the shared `lockInfo`, which the UNLOCK and REFRESH_LOCK calls read.
                lockInfo.OfficeLockId = context.OfficeLockId;
                MetricsUtils.LogDataForMetrics(context);

                // The user info is decoded outside the `try`, and the LOCK branch uses it to pick
                // the lock owner.
                var userInfoForDecryption = utils.ExtractUserInfo(baseFileInfo.UserInfo);
                try
                {
                    var meldaRixBaseUri = baseFileInfo.MeldaRixUrl.TrimEnd(new char[] { '\\', '/' });

                    switch (context.WopiOverride)
                    {
                        // A 409 reply includes the existing lock id. The failure reason depends on
                        // whether `LockedByOtherInterface` is blank. The service's 404 and 500 map
                        // to WOPI file-unknown and server error, and any other status falls
                        // through to success.
                        case "UNLOCK":
                            Log.Info(@"PerformFileOperation() called for operation UNLOCK, streamId - " + id + ", OfficeLockId: " + lockInfo.OfficeLockId + ", " + $"currentRequestTime: {currentTime}, logId: {logId}");
                            var unlockResponse = await FileService.UnlockFile(id, baseFileInfo, lockInfo, currentTime, response, meldaRixBaseUri, logId).ConfigureAwait(continueOnCapturedContext: false);
                            if (unlockResponse.StatusCode.Equals(System.Net.HttpStatusCode.Conflict))
                            {
                                response.Headers.Add("X-WOPI-Lock", unlockResponse.ExistingLockId);
                                response.Headers.Add("X-WOPI-LockFailureReason", string.IsNullOrWhiteSpace(unlockResponse.LockedByOtherInterface) ? "There is a LockMismatch. This item is not locked." : "There is a LockMismatch. This item is locked with a different LockId.");
                                Log.Debug($"Existing LockId {unlockResponse.ExistingLockId} sent in response with 409. logId: {logId}");
                                return WopiHttpResponse.ReturnLockMismatch(response);
                            }
                            else if (unlockResponse.StatusCode.Equals(System.Net.HttpStatusCode.NotFound))
                            {
                                Log.Error("Sending back 404 for streamId - " + id + ", logId: " + logId);
                                return WopiHttpResponse.ReturnFileUnknown(response);
                            }
                            else if (unlockResponse.StatusCode.Equals(System.Net.HttpStatusCode.InternalServerError))
                            {
                                Log.Error("There was a an internal error in UNLOCK operation for streamId - " + id + ", logId: " + logId + ". Sending back 500");
                                return WopiHttpResponse.ReturnServerError(response);
                            }
                            else
                            {
                                break;
                            }
                        // When a non-empty `X-WOPI-OldLock` is present, this is an
                        // unlock-and-relock. For example, with OldLock "A" and Lock "B",
                        // `lockInfo.OfficeLockId` becomes "A" and "B" is passed as the new id.
                        case "LOCK":
                            IEnumerable<string> oldLockIdValues = null;
                            if (Request.Headers.TryGetValues("X-WOPI-OldLock", out oldLockIdValues) && !string.IsNullOrEmpty(oldLockIdValues.FirstOrDefault()))
                            {
                                Log.Info(@"PerformFileOperation() called for operation UnlockAndRelockFile, streamId - " + id + ", OfficeLockIdOld: " + oldLockIdValues.FirstOrDefault() + ", " + $"officeLockIdNew: {context.OfficeLockId}, currentRequestTime: {currentTime}, LogId: {logId}");
                                lockInfo.OfficeLockId = oldLockIdValues.FirstOrDefault();
                                var unlockAndRelockResponse = await FileService.UnlockAndRelockFile(id, lockInfo, context.OfficeLockId, currentTime, meldaRixBaseUri, baseFileInfo.MeldaRixCorrelationId).ConfigureAwait(continueOnCapturedContext: false);
                                // Only 409 is treated as failure; any other status from the relock
                                // ends in a success response.
                                if (unlockAndRelockResponse.StatusCode.Equals(System.Net.HttpStatusCode.Conflict))
                                {
                                    response.Headers.Add("X-WOPI-Lock", unlockAndRelockResponse.ExistingLockId);
                                    response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                                    Log.Debug($"Existing LockId {unlockAndRelockResponse.ExistingLockId} sent in response with 409");
                                    return WopiHttpResponse.ReturnLockMismatch(response);
                                }
                                else
                                {
                                    Log.Debug("UnlockAndRelockFile executed successfully. StreamId: " + id + ", sfLockId: " + lockInfo.SfLockId + ", officeLockIdNew: " + lockInfo.OfficeLockId + ", logId: " + logId);
                                    break;
                                }
                            }
                            else
                            {
                                Log.Info(@"PerformFileOperation() called for operation LOCK, streamId - " + id + ", OfficeLockId: " + lockInfo.OfficeLockId + ", " + $"firstRequestTime: {firstRequestTime}, currentRequestTime: {currentTime}, logId: {logId}");

                                // When the decoded flag is true, the owner is the decoded user id;
                                // otherwise `UserId` is used.
                                lockInfo.OwnerId = userInfoForDecryption.Item1 == true ? userInfoForDecryption.Item2 : baseFileInfo.UserId;
                                var lockResponse = await FileService.LockFile(id, lockInfo, baseFileInfo, firstRequestTime, currentTime, meldaRixBaseUri, logId).ConfigureAwait(continueOnCapturedContext: false);
                                // The item version header is added before the status check, so it
                                // also appears on a 409. It uses the latest file hash, or the
                                // latest file id when the hash is blank.
                                response.Headers.Add("X-WOPI-ItemVersion", string.IsNullOrWhiteSpace(lockResponse.SFLatestFileHash) ? lockResponse.SFLatestFileId : lockResponse.SFLatestFileHash);
                                Log.Debug($"PerformFileOperation() called for operation LOCK, streamId - " + id + ", OfficeLockId: " + lockInfo.OfficeLockId + ", logId: " + logId + ", LatestFileId: " + lockResponse.SFLatestFileId + ", LatestFileHash: " + lockResponse.SFLatestFileHash);
                                if (lockResponse.StatusCode.Equals(System.Net.HttpStatusCode.Conflict))
                                {
                                    response.Headers.Add("X-WOPI-Lock", lockResponse.ExistingLockId);
                                    response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                                    Log.Debug($"Existing LockId {lockResponse.ExistingLockId} sent in response with 409. logId: {logId}");
                                    return WopiHttpResponse.ReturnLockMismatch(response);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        // Handles status codes the same way as UNLOCK: 409 with the existing lock
                        // id, 404 as file unknown, 500 as server error, and anything else as
                        // success.
                        case "REFRESH_LOCK":
                            Log.Info(@"PerformFileOperation() called for operation REFRESH_LOCK, streamId - " + id + ", OfficeLockId: " + lockInfo.OfficeLockId + ", " + $"currentRequestTime: {currentTime}, logId: {logId}");
                            var refreshLockResponse = await FileService.RefreshLockOnFileAsync(id, lockInfo, currentTime, meldaRixBaseUri).ConfigureAwait(continueOnCapturedContext: false);
                            if (refreshLockResponse.StatusCode.Equals(System.Net.HttpStatusCode.Conflict))
                            {
                                response.Headers.Add("X-WOPI-Lock", refreshLockResponse.ExistingLockId);
                                response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                                Log.Debug($"Existing LockId {refreshLockResponse.ExistingLockId} sent in response along with 409. logId " + logId);
                                return WopiHttpResponse.ReturnLockMismatch(response);
                            }
                            else if (refreshLockResponse.StatusCode.Equals(System.Net.HttpStatusCode.NotFound))
                            {
                                Log.Error("Sending back 404 for streamId - " + id + ", logId: " + logId);
                                return WopiHttpResponse.ReturnFileUnknown(response);
                            }
                            else if (refreshLockResponse.StatusCode.Equals(System.Net.HttpStatusCode.InternalServerError))
                            {
                                Log.Error("There was a an internal error in REFRESH_LOCK operation for streamId - " + id + ", logId: " + logId + ". Sending back 500");
                                return WopiHttpResponse.ReturnServerError(response);
                            }
                            else
                            {
                                break;
                            }

                        // An override that reaches the switch but matches no case returns 500.
                        default:
                            Log.Error($"X-WOPI-Override header - {context.WopiOverride} doesn't match to any known value in PerformFileOperation() for streamId: {id}, logId: {logId}");
                            return WopiHttpResponse.ReturnServerError(response);
                    }
                    // Every branch that hits a `break` ends here with a success response that
                    // carries any headers added above.
                    return WopiHttpResponse.ReturnSuccess(response);
                }
                catch (Exception e)
                {
                    Log.Error($"Exception thrown for X-WOPI-Override={context.WopiOverride} for streamId: {id}, logId: {logId}, \nException: {e.ToString()}");
                    // An exception whose `HResult` equals 409 is reported as a lock mismatch; any
                    // other exception returns 500.
                    if (e.HResult == Convert.ToInt32(System.Net.HttpStatusCode.Conflict))
                    {
                        return WopiHttpResponse.ReturnLockMismatch(response);
                    }
                    else
                    {
                        return WopiHttpResponse.ReturnServerError(response);
                    }
                }
            }
            else
            {
                Log.Error($"X-WOPI-Override header is null in PerformFileOperation() for streamId: {id}");
                return WopiHttpResponse.ReturnServerError(Request.CreateResponse());
            }
        }

        // https://docs.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/putfile
        [AcceptVerbs("POST")]
        [Route("wopi/files/{id}/contents")]
        [Route("wopiserver/wopi/files/{id}/contents")]
        public async Task<HttpResponseMessage> Contents(string id)
        {
            // The same id check as `PerformFileOperation` runs before any other work.
            if (string.IsNullOrWhiteSpace(id) || !Server.BusinessLogic.Utils.FileIdRegex.IsMatch(id)) //Adding a regex to validate file id. This was added as there seems to be an issue around quotes at the begining throwing errors. We don't want these values to be passed around
                return WopiHttpResponse.ReturnBadRequest(Request.CreateResponse(), "Invalid FileId");

            var operationContext = _operationContextService.Get(Request)
                                                         .WithUserId(baseFileInfo.UserId)
                                                         .WithItemId(id)
                                                         .WithOperation("PUT");
            MetricsUtils.LogDataForMetrics(operationContext);

            var response = Request.CreateResponse();
            // A missing lock header becomes an empty string, so the service never receives null.
            lockInfo.OfficeLockId = !string.IsNullOrWhiteSpace(operationContext.OfficeLockId) ? operationContext.OfficeLockId : string.Empty;

            // A positive size means existing content and goes to the overwrite path. A size of 0
            // takes the new-file path, which does not receive `currentTime`.
            if (Convert.ToInt64(baseFileInfo.FileSizeInBytes) > 0)
            {
                // The request body is read from `HttpContext.Current` rather than from the Web API
                // request content.
                return await FileService.WriteContentsForExistingFile(HttpContext.Current.Request.InputStream, id, baseFileInfo, lockInfo.OfficeLockId, response, currentTime, logId).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                return await FileService.WriteContentsForNewFile(HttpContext.Current.Request.InputStream, id, baseFileInfo, lockInfo.OfficeLockId, response, logId).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        //https://docs.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/getfile
        [AcceptVerbs("GET")]
        [Route("wopi/files/{id}/contents")]
        [Route("wopiserver/wopi/files/{id}/contents")]
        public async Task<HttpResponseMessage> GetFile(string id)
        {
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                                                                   .WithUserId(baseFileInfo.UserId)
                                                                   .WithItemId(id)
                                                                   .WithOperation("GetFile (Get Contents)"));

           var response = Request.CreateResponse();
           // The service receives the response object as well as returning the content stream.
           var content = await FileService.GetFileFromSFAsync(id, logId, baseFileInfo, response).ConfigureAwait(continueOnCapturedContext: false);

            // A non-null stream is sent as `application/octet-stream`; a null stream is logged and
            // answered with 500.
            if (content != null)
            {
                response.Content = new StreamContent(content);
                response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                Log.Debug("Returning success from GetFile. id: " + id + ", logId: " + logId + ", zoneId: " + baseFileInfo.ZoneId);
                return WopiHttpResponse.ReturnSuccess(response);
            }

            Log.Error("Downloaded stream from S3 is null for streamId: " + id + ", logId: " + logId + ", zoneId: " + baseFileInfo.ZoneId);

            return WopiHttpResponse.ReturnServerError(response);
        }
        #endregion
    }
}
