/*
 * Serves the WOPI file endpoints that an online office editor calls: file info, lock handling,
 * reading and writing contents, ecosystem and ancestry lookups, and the secondary POST operations
 * (get lock, rename, delete, save-as, share URL). Every action reads the request's BaseFileInfo,
 * log id and editor app URL from HttpContext.Items, so those entries must be in place before the
 * action runs. POST requests on the file route are dispatched on the X-WOPI-Override value. Names
 * in SecondaryOperations go to PerformSecondaryOperation, while LOCK, UNLOCK and REFRESH_LOCK are
 * handled inline. Lock data moves through the shared lockInfo field and the per-instance
 * timestamps into FileService calls, and the returned status codes are turned into WOPI headers
 * and HTTP results.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.Common.Extensions;
using TplB = MeldaRix.Storage.Wopi.Server.BusinessLogic;
using Tpl = MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using TplT = MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using swcC = MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Wopi.Extensions;
using swm = MeldaRix.Storage.Wopi.Models;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    /// <summary>
    /// ServiceFilter gets WopiActionFilter from dependency injection rather than creating it, so
    /// the filter type must be registered in the service container or every action here fails to
    /// resolve.
    /// </summary>
    [ServiceFilter(typeof(WopiActionFilter))]
    [ApiController]
    public class FilesController : ControllerBase
    {
        /// <summary>
        /// Taken once, when the controller instance is built, and converted to UTC. Every lock,
        /// unlock, refresh, rename, validate and delete call made while handling the request gets
        /// this same timestamp as the request time.
        /// </summary>
        private readonly DateTime currentTime = DateTime.Now.ToUniversalTime();
        /// <summary>
        /// Taken at construction in the same way as currentTime, so the two values are nearly
        /// identical. Only the plain LOCK path passes it on, as the first-request time for
        /// LockFile.
        /// </summary>
        private readonly DateTime firstRequestTime = DateTime.Now.ToUniversalTime();
        /// <summary>
        /// Mutable lock state shared by the actions and PerformSecondaryOperation. Each POST path
        /// overwrites OfficeLockId before calling the file service, so a value never carries over
        /// from an earlier step without being set again.
        /// </summary>
        private readonly swm.WopiLockInfo lockInfo = new();

        /// <summary>
        /// Utility helper built from the domain config. It resolves zone ids, detects share
        /// requests, decodes the serialized UserInfo and builds download URLs.
        /// </summary>
        private readonly TplB.Utils _utils;
        private readonly Tpl.EcoSystemService _ecoSystemService;
        /// <summary>
        /// Main service for lock, content, rename, delete and ancestry calls. Each action sets the
        /// correlation id on its apiHelper before using it.
        /// </summary>
        private readonly Tpl.FileService _fileService;
        private readonly Context.IOperationContextService _operationContextService;
        private readonly TplT.IConfig _domainConfig;
        /// <summary>
        /// Options are read through IOptionsSnapshot in the constructor, so the values reflect the
        /// configuration as of the current request scope.
        /// </summary>
        private readonly swcC.WopiServerOptions _wopiOptions;
        private readonly ILogger<FilesController> _logger;
        /// <summary>
        /// Uses the default case-sensitive string comparer. For example, an override of "get_lock"
        /// does not match here. It then hits the lock-id check (400 when X-WOPI-Lock is empty) or
        /// the inline switch's default case (500).
        /// </summary>
        private static readonly HashSet<string> SecondaryOperations = new HashSet<string>
        {
            "GET_LOCK",
            "RENAME_FILE",
            "DELETE",
            "PUT_RELATIVE",
            "GET_SHARE_URL"
        };

        /// <summary>
        /// Converts the incoming WOPI config once to a domain config, and all three helpers below
        /// are built from that same object. Each request that creates a controller therefore gets
        /// its own helper instances.
        /// </summary>
        public FilesController(Context.IOperationContextService operationContextService,
                                Configuration.IWopiConfig wopiConfig,
                                IOptionsSnapshot<swcC.WopiServerOptions> wopiOptions,
                                ILogger<FilesController> logger)
        {
            _operationContextService = operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
            // Only the null check counts here. The parameter is used just once more, to build
            // _domainConfig.
            wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
            _wopiOptions = wopiOptions.Value;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _domainConfig = wopiConfig.ToDomainConfig();
            _utils = new TplB.Utils(_domainConfig);
            _ecoSystemService = new Tpl.EcoSystemService(_domainConfig);
            // Only the domain config is supplied; the other three service dependencies are given
            // as null.
            _fileService = new Tpl.FileService(_domainConfig, null, null, null);
        }

        /// <summary>
        /// CheckFileInfo: fetches fresh file metadata from the storage API, builds download and
        /// embed URLs, and returns the WOPI file description as JSON. The two routes let the same
        /// action answer with or without the wopiserver prefix.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/files/{id}")]
        [Route("~/wopiserver/wopi/files/{id}")]
        public async Task<IResult> CheckFileInfo(string id)
        {
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];
            // Sets the correlation id on the file service's API helper before any service call, so
            // the URL builders used below carry it.
            _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

            TplB.MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request).WithUserId(baseFileInfo.UserId).WithOperation("CheckFileInfo").WithItemId(id));
            var completeZoneId = _utils.GetCompleteZoneId(baseFileInfo?.ZoneId);
            // Removes every trailing slash or backslash, so that paths appended by the API helper
            // do not end up with a doubled separator.
            var sfUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');
            string shareId = null;
            var isShareRequest = false;
            // Comparing with true means only an explicit true result marks the request as a share.
            // Anything else leaves shareId null and isShareRequest false.
            if (_utils.IsShareRequest(baseFileInfo.UserName) == true)
            {
                // For share requests the UserId field carries the share id, and it is passed
                // separately to GetBaseFileInfoAsync.
                shareId = baseFileInfo.UserId;
                isShareRequest = true;
            }
            
            // A separate API helper is used for the metadata fetch, given the same correlation id
            // as the file service's helper.
            var apiHelper = new TplB.Operations.ApiHelper(_domainConfig);
            apiHelper.CorrelationId = baseFileInfo?.MeldaRixCorrelationId;
            var userInfo = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
            var isShareEditRequest = _utils.IsShareEditRequest(isShareRequest, baseFileInfo.WopiAction);
            // For share-edit requests the acting user comes from the SFUserId inside the decoded
            // UserInfo, because UserId holds the share id. In every other case UserId is used as
            // is.
            var sfUserId = isShareEditRequest ? userInfo.SFUserId : baseFileInfo.UserId;
            var resp = await apiHelper.GetBaseFileInfoAsync(id, sfUrl, completeZoneId, baseFileInfo.WopiAction, sfUserId, shareId, baseFileInfo.FileId, logId, isShareRequest);
            // The fetched BaseFileInfo replaces the one from HttpContext only when both the
            // response and its BaseFileInfo are non-null. Otherwise the request continues with the
            // original data and the gap is only logged.
            if (resp != null && resp.BaseFileInfo != null)
            {
                baseFileInfo = resp.BaseFileInfo;
            }
            else
            {
                _logger.LogError($"CheckFileInfo - null response or BFI object from GetbaseFileInfo, trying to continue with original BFI. streamId: {id}, userId: {sfUserId}, shareId: {shareId}");
            }

            // Reached through a null-safe chain, so a missing response or missing token gives
            // null. That is logged but does not stop the request, and the value is still passed on
            // to build the embedded view URL.
            var accessToken = resp?.BootStrapAccessTokenInfo?.AccessTokenInfo?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.LogError("CheckFileInfo - access_token returned from GetbaseFileInfo() is null. streamId: " + id + ".");
            }



            var wopiSrcUrl = _fileService.GetWopiSrcUrl(id);
            var hostEmbeddedViewUrl = _fileService.GetHostEmbeddedViewUrl(completeWopiAppUrl, accessToken, wopiSrcUrl, id, logId);


            // Use a generic name
            if (string.IsNullOrEmpty(baseFileInfo.UserName))
            {
                // Applies only to the View action when no user name is present. The display name
                // becomes a fixed placeholder. In the serialized UserInfo, every occurrence of the
                // decoded user name is replaced with it. If the decoded name is blank, UserInfo is
                // left as it was.
                if (Api.Client.Models.FileAction.View.ToString().Equals(baseFileInfo.WopiAction, StringComparison.OrdinalIgnoreCase))
                {
                    baseFileInfo.UserName = "MeldaRix Share User";
                    userInfo = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
                    baseFileInfo.UserInfo = !string.IsNullOrWhiteSpace(userInfo.UserName) ? baseFileInfo.UserInfo.Replace(userInfo.UserName, "MeldaRix Share User") : baseFileInfo.UserInfo;
                }
            }

            // When the DownloadFileFromSC option is true, this URL is left empty. Otherwise a
            // download API URL is built for the stream id, using the first client tag.
            var downloadUrlFromSc = _wopiOptions.DownloadFileFromSC == true ? string.Empty : _utils.CreateMeldaRixDownloadApiUrl(id, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, "*wopi-onprem", baseFileInfo.MeldaRixCorrelationId);
            // View requests download by the underlying FileId; every other action downloads by the
            // stream id received in the route.
            var item = Api.Client.Models.FileAction.View.ToString().Equals(baseFileInfo.WopiAction, StringComparison.OrdinalIgnoreCase) ? baseFileInfo.FileId : id;
            // BlockDownloadAndPrint leaves the second download URL empty. Otherwise it is built
            // for the item chosen above, using the notification-sending client tag.
            var downloadUrlFromSf = baseFileInfo.BlockDownloadAndPrint ? string.Empty : _utils.CreateMeldaRixDownloadApiUrl(item, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, "*wopi-onprem-sendnotifications", baseFileInfo.MeldaRixCorrelationId);
            // Rewrites a host segment of the storage URL only after both download URLs are built,
            // so those URLs keep the original host and the converter below sees the rewritten one.
            baseFileInfo.MeldaRixUrl = baseFileInfo.MeldaRixUrl.Replace(".sf-api", ".meldarix");
            // The converter receives both download URLs, the possibly refreshed BaseFileInfo, a
            // fixed "ReadOnly" entry and the host context from the response, which is null when
            // the fetch returned nothing.
            var wopiFile = Storage.Wopi.Models.SFToWopiConverter.CreateWopiFileFromRawFileData(id, downloadUrlFromSc, downloadUrlFromSf, baseFileInfo, new List<string> { "ReadOnly" }, null, null, resp?.SFHostContext);
            wopiFile.HostEmbeddedViewUrl = hostEmbeddedViewUrl;

            // WhitelistedSubdomains is a semicolon-separated list matched case-insensitively. For
            // example, "alpha;beta" matches the subdomain "BETA", and the O365 license check for
            // editing is then turned off for this file.
            if (_wopiOptions.WhitelistedSubdomains.Split(';', StringSplitOptions.None).Contains(baseFileInfo.MeldaRixSubDomain, StringComparer.OrdinalIgnoreCase))
            {
                _logger.LogInformation($"Subdomain is whitelisted. Disabling O365 license check. Id: {id}, LogId: {logId}, SubDomain: {baseFileInfo.MeldaRixSubDomain}");
                wopiFile.LicenseCheckForEditIsEnabled = false;
            }

            // The three debug entries record file, account and user details under the stream id
            // and log id, for tracing a single CheckFileInfo call.
            _logger.LogDebug($"File details for StreamId: {id}" +
                $"--> FileId: {baseFileInfo.FileId}, FileHash: {wopiFile.Version}, FileSize: {baseFileInfo.FileSizeInBytes}, FileUrl: {wopiFile.FileUrl}. " +
                $"DownloadUrl: {wopiFile.DownloadUrl}, FolderId: {baseFileInfo.FolderId}, WopiAction: {baseFileInfo.WopiAction}, LogId: {logId}, HostEditUrl: {wopiFile.HostEditUrl}, " +
                $"HostViewUrl: {wopiFile.HostViewUrl}, ZoneId: {baseFileInfo.ZoneId}"
            );
            _logger.LogDebug(
                $"Account details for StreamID: {id}" +
                $"--> \n\tSupportsCICO: {baseFileInfo.SupportsCICO}, SFSubDomain: {baseFileInfo.MeldaRixSubDomain}, MeldaRixControlPlane: {baseFileInfo.MeldaRixControlPlane}, " +
                $"BlockDownloadAndPrint: {baseFileInfo.BlockDownloadAndPrint}, CoauthEnabledAccount: {baseFileInfo.CoauthEnabled}, ServerSupportsCoauth: {_wopiOptions.CoAuthEnabled}, LogId: {logId}"
            );
            _logger.LogDebug(
                $"User details for StreamID: {id}" +
                $"--> \n\tUserId: {baseFileInfo.UserId}, CanUserEdit: {baseFileInfo.CanUserEdit}, " +
                $"CanUserRename: {baseFileInfo.CanUserRename}, LogId: {logId}"
            );

            return HttpContext.OkJson(wopiFile);
        }


        /// <summary>
        /// Handles the POST actions that the X-WOPI-Override header selects. The id is checked
        /// against FileIdRegex before HttpContext.Items is read, so a malformed id gets 400 without
        /// touching any request state.
        /// </summary>
        [HttpPost]
        [Route("~/wopi/files/{id}")]
        [Route("~/wopiserver/wopi/files/{id}")]
        public async Task<IResult> PerformFileOperation(string id)
        {
            
            if (string.IsNullOrWhiteSpace(id) || !TplB.Utils.FileIdRegex.IsMatch(id))
            {
                return HttpContext.BadRequest("Invalid FileId");
            } 
            
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];
            _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

            // The operation name is not set yet. It is filled from the override header only after
            // the header has been checked.
            var context = _operationContextService.Get(Request).WithUserId(baseFileInfo.UserId).WithItemId(id);


            // A missing override header is answered with 500, not 400, and no metrics are logged
            // for the request.
            if (string.IsNullOrWhiteSpace(context.WopiOverride))
            {
                _logger.LogError("X-WOPI-Override header is null in PerformFileOperation() for streamId: " + id);
                return HttpContext.InternalServerError();
            }

            // Must come before the dispatch: PerformSecondaryOperation switches on
            // context.Operation, not on WopiOverride, so this call is what lets it pick the right
            // case.
            context.WithOperation(context.WopiOverride);
            // Secondary operations are dispatched before the lock-id check, so they run even when
            // X-WOPI-Lock is missing. GET_LOCK, for instance, is sent without a lock id.
            if (SecondaryOperations.Contains(context.WopiOverride))
            {
                return await PerformSecondaryOperation(context, baseFileInfo, logId);
            }
            
            // PUT_USER_INFO is accepted as a name but answered with 501, again before any lock id
            // is needed.
            if (context.WopiOverride == "PUT_USER_INFO")
            {
                _logger.LogInformation($"PerformFileOperation() called for operation {context.WopiOverride}, streamId - {id}, LogId: {logId}");
                return HttpContext.NotImplemented();
            }
            
            // LOCK, UNLOCK and REFRESH_LOCK all require a non-blank lock id. Missing or
            // whitespace-only values get 400 with an explanatory message.
            if (string.IsNullOrWhiteSpace(context.OfficeLockId))
            {
                _logger.LogError("OfficeLockId is null in PerformFileOperation() for streamId: " + id + ". \nOperation requested is " + context.WopiOverride);
                return HttpContext.BadRequest("X-WOPI-Lock was not provided or was empty");
            }
            
            // Metrics are logged only once validation has passed, so requests rejected above are
            // not counted by this path.
            lockInfo.OfficeLockId = context.OfficeLockId;
            TplB.MetricsUtils.LogDataForMetrics(context);

            // The decoded user info is used only by the plain LOCK branch, to pick the lock owner
            // for share-edit sessions.
            var userInfo = _utils.ExtractUserInfo(baseFileInfo.UserInfo);

            // Any exception from the service calls lands in the catch below. One whose HResult
            // equals 409 becomes a bare Conflict without lock headers; all others become 500.
            try
            {
                var wopiResponse = new swm.Http.WopiResponse();
                var sfUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

                switch (context.WopiOverride)
                {
                    case "UNLOCK":
                        _logger.LogInformation($"PerformFileOperation() called for operation UNLOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, " +
                            $"currentRequestTime: {currentTime}, logId: {logId}");
                        // UnlockFile returns both the response and the version value sent back as
                        // X-WOPI-ItemVersion on success.
                        var (unlockApiResponse, wopiLockHeader) = await _fileService.UnlockFile(id, baseFileInfo, lockInfo, currentTime, sfUrl, logId);

                        wopiResponse = unlockApiResponse;

                        // Statuses other than the four checked here, OK included, leave the switch
                        // through break and end in the 200 at the end of the try.
                        if (wopiResponse.StatusCode == HttpStatusCode.OK)
                        {
                            Response.Headers.Append("X-WOPI-ItemVersion", wopiLockHeader);
                        }
                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                        {
                            Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);

                            // The failure reason depends on LockedByOtherInterface. When it is
                            // blank, the file is reported as not locked; otherwise it is reported
                            // as locked with a different lock id. X-WOPI-Lock carries the existing
                            // lock id either way.
                            string headerValue = string.IsNullOrWhiteSpace(wopiResponse.LockedByOtherInterface) ? "There is a LockMismatch. This item is not locked." : "There is a LockMismatch. This item is locked with a different LockId.";
                            Response.Headers.Append("X-WOPI-LockFailureReason", headerValue);
                            _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response with 409. logId: " + logId);

                            return HttpContext.Conflict();
                        }
                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                        {
                            _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                            return HttpContext.NotFound();
                        }
                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                        {
                            _logger.LogError($"There was a an internal error in UNLOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
                            return HttpContext.InternalServerError();
                        }
                        break;

                    case "REFRESH_LOCK":
                        _logger.LogInformation($"PerformFileOperation() called for operation REFRESH_LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, " +
                            $"currentRequestTime: {currentTime}, logId: {logId}");
                        // Refresh only extends the lock held under the given lock id. On conflict,
                        // the existing id is returned in X-WOPI-Lock so the client can see who
                        // holds it.
                        wopiResponse = await _fileService.RefreshLockOnFileAsync(id, lockInfo, currentTime, sfUrl);

                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                        {
                            Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                            Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                            _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response along with 409. logId " + logId);

                            return HttpContext.Conflict();
                        }
                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                        {
                            _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                            return HttpContext.NotFound();
                        }
                        if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                        {
                            _logger.LogError($"There was a an internal error in REFRESH_LOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
                            return HttpContext.InternalServerError();
                        }
                        break;

                    case "LOCK":
                        // A LOCK carrying X-WOPI-OldLock is an unlock-and-relock, which swaps the
                        // old lock id for the new one. Without that header, it is a plain lock.
                        string oldOfficeLookId = Request.Headers["X-WOPI-OldLock"].FirstOrDefault();

                        if (oldOfficeLookId.HasValue())
                        {
                            _logger.LogInformation($"PerformFileOperation() called for operation UnlockAndRelockFile, streamId - {id}, OfficeLockIdOld: {oldOfficeLookId}, " +
                                $"officeLockIdNew: {context.OfficeLockId}, currentRequestTime: {currentTime}, LogId: {logId}");
                            // lockInfo is given the old lock id as the current one, and the new id
                            // from X-WOPI-Lock is passed as a separate argument.
                            lockInfo.OfficeLockId = oldOfficeLookId;
                            wopiResponse = await _fileService.UnlockAndRelockFile(id, lockInfo, context.OfficeLockId, currentTime, sfUrl, baseFileInfo.MeldaRixCorrelationId);

                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                            {
                                Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                                Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                                _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response with 409");

                                return HttpContext.Conflict();
                            }

                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                            {
                                _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                                return HttpContext.NotFound();
                            }
                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                            {
                                _logger.LogError($"There was a an internal error in LOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
                                return HttpContext.InternalServerError();
                            }

                            _logger.LogDebug($"UnlockAndRelockFile executed successfully. StreamId: {id}, sfLockId: {lockInfo.SfLockId}, officeLockIdNew: {lockInfo.OfficeLockId}, logId: {logId}");

                        }
                        else
                        {
                            _logger.LogInformation($"PerformFileOperation() called for operation LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, firstRequestTime: {firstRequestTime}, " +
                                $"currentRequestTime: {currentTime}, logId: {logId}");
                            // For share-edit sessions, the lock owner is the SFUserId from the
                            // decoded user info; otherwise it is the UserId from BaseFileInfo.
                            lockInfo.OwnerId = userInfo.IsShareEdit ? userInfo.SFUserId : baseFileInfo.UserId;
                            wopiResponse = await _fileService.LockFile(id, lockInfo, baseFileInfo, firstRequestTime, currentTime, sfUrl, logId);

                            // The version header is added before the status is checked, so it is
                            // also sent on 409, 404 and 500. It uses the latest file hash, or the
                            // latest file id when the hash is blank.
                            Response.Headers.Append("X-WOPI-ItemVersion", string.IsNullOrWhiteSpace(wopiResponse.SFLatestFileHash) ? wopiResponse.SFLatestFileId : wopiResponse.SFLatestFileHash);
                            _logger.LogDebug($"PerformFileOperation() called for operation LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, logId: {logId}, " +
                                $"LatestFileId: {wopiResponse.SFLatestFileId}, LatestFileHash: {wopiResponse.SFLatestFileHash}");

                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                            {
                                Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                                Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                                _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response with 409. logId: " + logId);
                                return HttpContext.Conflict();
                            }
                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                            {
                                _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                                return HttpContext.NotFound();
                            }
                            if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                            {
                                _logger.LogError($"There was a an internal error in LOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
                                return HttpContext.InternalServerError();
                            }
                        }
                        break;

                    // The override passed every earlier check but is not one of the three lock
                    // operations handled here, so it is answered with 500.
                    default:
                        _logger.LogError($"X-WOPI-Override header - {context.WopiOverride} doesn't match to any known value in " +
                            $"PerformFileOperation() for streamId: {id}, logId: {logId}");
                        return HttpContext.InternalServerError();
                }
                return HttpContext.Ok();
            }
            catch (Exception e)
            {
                _logger.LogError($"Exception thrown for X-WOPI-Override={context.WopiOverride} for streamId: {id}, " +
                    $"logId: {logId}, \nException: {e.ToString()}");
                // Convert.ToInt32 on HttpStatusCode.Conflict gives 409, so only exceptions whose
                // HResult was set to 409 map to Conflict.
                if (e.HResult == Convert.ToInt32(HttpStatusCode.Conflict))
                {
                    return HttpContext.Conflict();
                }
                return HttpContext.InternalServerError();
            }
        }

        

        /// <summary>
        /// Handles the WOPI write of file contents (POST to contents). The id is validated first,
        /// and the request body stream is passed directly to the file service.
        /// </summary>
        [HttpPost]
        [Route("~/wopi/files/{id}/contents")]
        [Route("~/wopiserver/wopi/files/{id}/contents")]
        public async Task<IResult> Contents(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !TplB.Utils.FileIdRegex.IsMatch(id))
            {
                return HttpContext.BadRequest("Invalid FileId");
            }
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];
            _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

            var context = _operationContextService.Get(Request)
                                                .WithUserId(baseFileInfo.UserId)
                                                .WithItemId(id)
                                                .WithOperation("PUT");
            TplB.MetricsUtils.LogDataForMetrics(context);
            // A missing X-WOPI-Lock becomes an empty string rather than null, so both write paths
            // always receive a string lock id.
            lockInfo.OfficeLockId = !string.IsNullOrWhiteSpace(context.OfficeLockId) ? context.OfficeLockId : String.Empty;

            // The stored size picks the write path. For example, a size of 2048 goes to
            // WriteContentsForExistingFile, while 0 is treated as a new, empty file and goes to
            // WriteContentsForNewFile.
            if (Convert.ToInt64(baseFileInfo.FileSizeInBytes) > 0)
            {
                // Only the existing-file path receives currentTime. This call is not inside a try,
                // so any exception it throws leaves the action.
                var (isContentReturned, isServerError, fileLockHeaderValue, failureReasonHeaderValue, fileVersionValue) = await _fileService.WriteContentsForExistingFile(HttpContext.Request.Body, id, baseFileInfo, lockInfo.OfficeLockId, currentTime, logId);

                // Checked in order: written content gives 200 with the new version, a server error
                // gives 500, and anything else is treated as a lock conflict, returned with the
                // lock id and failure reason from the service.
                if (isContentReturned)
                {
                    Response.Headers.Append("X-WOPI-ItemVersion", fileVersionValue);
                    return HttpContext.Ok();
                }
                else if (isServerError)
                {
                    return HttpContext.InternalServerError();
                }
                Response.Headers.Append("X-WOPI-Lock", fileLockHeaderValue);
                Response.Headers.Append("X-WOPI-LockFailureReason", failureReasonHeaderValue);
                return HttpContext.Conflict();
            }
            else
            {
                try
                {
                    // A failed new-file write is always reported as a lock conflict, using the
                    // lock id and reason values that the service returns.
                    var (isNewFileWritten, conflictFileLockValue, conflictFileLockFailureReasonValue, newFileVersion) = await _fileService.WriteContentsForNewFile(HttpContext.Request.Body, id, baseFileInfo, lockInfo.OfficeLockId, logId); ;

                    if (isNewFileWritten)
                    {
                        Response.Headers.Append("X-WOPI-ItemVersion", newFileVersion);
                        return HttpContext.Ok();
                    }
                    else
                    {
                        Response.Headers.Append("X-WOPI-Lock", conflictFileLockValue);
                        Response.Headers.Append("X-WOPI-LockFailureReason", conflictFileLockFailureReasonValue);
                        return HttpContext.Conflict();
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    _logger.LogError($"UnauthorizedAccessException thrown in WriteContentsForNewFile for streamId: {id}, \tcorrelationId: {logId}  \nException: {e.ToString()}");
                    return HttpContext.NotFound();
                }
                catch (Exception e)
                {
                    _logger.LogError($"Exception thrown in WriteContentsForNewFile for streamId: {id}, \nException: {e.ToString()}, \tcorrelationId: {logId}");
                    return HttpContext.InternalServerError();
                }
            }
        }

        /// <summary>
        /// Returns the file contents as a raw binary stream, with the version in
        /// X-WOPI-ItemVersion. A null stream from the service is answered with 500.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/files/{id}/contents")]
        [Route("~/wopiserver/wopi/files/{id}/contents")]
        public async Task<IResult> GetFile(string id)
        {
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];
            _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

            TplB.MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                                                                    .WithUserId(baseFileInfo.UserId)
                                                                    .WithItemId(id)
                                                                    .WithOperation("GetFile (Get Contents)"));
            var (stream, fileVersion) = await _fileService.GetFileFromSFAsync(id, logId, baseFileInfo);

            if (stream != null)
            {
                Response.Headers.Append("X-WOPI-ItemVersion", fileVersion);
                _logger.LogDebug($"Returning success from GetFile. id: {id}, logId: {logId}, zoneId: {baseFileInfo.ZoneId}");
                return HttpContext.OkStream(stream, "application/octet-stream");
            }
            else
            {
                _logger.LogError($"Downloaded stream from S3 is null for streamId: {id}, logId: {logId}, zoneId: {baseFileInfo.ZoneId}");
                return HttpContext.InternalServerError();
            }
        }

        /// <summary>
        /// Synchronous, because the ecosystem service call is not awaited. This action uses
        /// _ecoSystemService rather than _fileService, so no correlation id is set.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/files/{id}/ecosystem_pointer")]
        [Route("~/wopiserver/wopi/files/{id}/ecosystem_pointer")]
        public IResult GetEcosystem(string id)
        {
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];

            var context = _operationContextService.Get(Request)
                                                    .WithUserId(baseFileInfo.UserId)
                                                    .WithItemId(id)
                                                    .WithOperation("GetEcosystem_File");
            try
            {
                TplB.MetricsUtils.LogDataForMetrics(context);
                var ecosystem = _ecoSystemService.GetEcosystem(id, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId);
                return HttpContext.OkJson(ecosystem);
            }
            catch (Exception e)
            {
                _logger.LogError($"Exception thrown in GetEcosystem for id: {id}, logId: {logId}, \nException: {e.ToString()}");
                return HttpContext.InternalServerError();
            }
        }

        /// <summary>
        /// Returns the file's ancestor chain as JSON. OData errors meaning the item no longer
        /// exists become 404, and every other failure becomes 500.
        /// </summary>
        [HttpGet]
        [Route("~/wopi/files/{id}/ancestry")]
        [Route("~/wopiserver/wopi/files/{id}/ancestry")]
        public async Task<IResult> EnumerateAncestors(string id)
        {
            var baseFileInfo = (swm.BaseInfo.BaseFileInfo?)HttpContext.Items["BaseFileInfo"];
            var logId = (string)HttpContext.Items["LogId"];
            var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"];
            _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

            var context = _operationContextService.Get(Request)
                                                    .WithUserId(baseFileInfo.UserId)
                                                    .WithItemId(id)
                                                    .WithOperation("EnumerateAncestors_File");
            try
            {
                TplB.MetricsUtils.LogDataForMetrics(context);
                var ancestors = await _fileService.EnumerateAncestors(id, baseFileInfo, logId);
                _logger.LogDebug("EnumerateAncestors executed successfully for Id: " + id + ". logId: " + logId);
                return HttpContext.OkJson(ancestors);
            }
            catch (Api.Client.Exceptions.ODataException dataException)
            {
                // Matching is by message text. Only these two phrases, taken to mean the item was
                // moved or deleted, give 404; any other OData error gives 500.
                if (dataException.Message.Contains("Item not found") || dataException.Message.Contains("The item that you requested could not be found in the system"))
                {
                    _logger.LogInformation("Item moved or deleted in MeldaRix. StreamId: " + id);
                    return HttpContext.NotFound();
                }

                _logger.LogError("MeldaRix OdataException thrown in EnumerateAncestors() for streamId: " + id + ". \nException is " + dataException.ToString());
                return HttpContext.InternalServerError();
            }
            catch (Exception e)
            {
                _logger.LogError($"Exception thrown in EnumerateAncestors for id: {id}, logId: {logId}, \nException: {e.ToString()}");
                return HttpContext.InternalServerError();
            }
        }
        
        /// <summary>
        /// Runs the five operations named in SecondaryOperations. It is called only after
        /// PerformFileOperation has set context.Operation to the override value. No lock id is
        /// required on this path, so lockInfo.OfficeLockId may be null or empty.
        /// </summary>
        private async Task<IResult> PerformSecondaryOperation(TplB.Context.IOperationContext context, swm.BaseInfo.BaseFileInfo? baseFileInfo, string logId)
        {
            // Now perform operations on context
            var id = context.ItemId;
            var wopiResponse = new swm.Http.WopiResponse();
            lockInfo.OfficeLockId = context.OfficeLockId;
            TplB.MetricsUtils.LogDataForMetrics(context);
            var userInfo = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
            var sfUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

            switch (context.Operation)
            {
                case "GET_LOCK":

                    // GET_LOCK returns the current lock id. On 409 it sends the failure reason,
                    // plus LockedByOtherInterface when present, but no X-WOPI-Lock. Every other
                    // status returns 200 with X-WOPI-Lock set to the existing lock id.
                    wopiResponse = await _fileService.GetExistingLockInfo(id, currentTime, sfUrl, baseFileInfo.UserId, baseFileInfo.ZoneId);
                    _logger.LogDebug($"Returning data from GET_LOCK, streamId - {id}, officeLockId: {wopiResponse.ExistingLockId}, HttpStatusCode: {wopiResponse.StatusCode.ToString()}");
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                    {
                        Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                        _logger.LogDebug($"Sending back 409 for GET_LOCK operation. StreamId: {id}");
                        if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
                        {
                            // Office Web: This header contains the string representation of the client application that last successfully locked the file using the WOPI LOCK operation.
                            //  For example, Word, PowerPoint, or Excel. This header MUST only be set if a WOPI LOCK has been issued for the file.
                            //ref: https://learn.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/checkfileinfo#x-wopi-lockedbyotherinterface
                            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
                        }
                        return HttpContext.Conflict();
                    }
                    Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                    return HttpContext.Ok();

                case "RENAME_FILE":
                    // A missing X-WOPI-RequestedName becomes an empty string. The current file
                    // name is passed along with it, so the service gets both the old and the
                    // requested name.
                    var fileNewName = Request.Headers["X-WOPI-RequestedName"].FirstOrDefault() ?? string.Empty;
                    _logger.LogInformation($"StreamID: {id}, requestedName: {fileNewName}");
                    wopiResponse = await _fileService.RenameFile(id, lockInfo.OfficeLockId, sfUrl, baseFileInfo.UserId, baseFileInfo.ZoneId, baseFileInfo.FileName, fileNewName, currentTime, logId, baseFileInfo.MeldaRixCorrelationId);

                    // A bad name is reported both in the X-WOPI-InvalidFileNameError header, using
                    // the service's exception message, and as a 400 body.
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.BadRequest))
                    {
                        _logger.LogError("Sending back 400 for streamId - " + id + ", logId: " + logId);
                        Response.Headers.Append("X-WOPI-InvalidFileNameError", wopiResponse.ExceptionMessage);
                        return HttpContext.BadRequest("Specified name is illegal");
                    }
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                    {
                        _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                        return HttpContext.NotFound();
                    }
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                    {
                        return HttpContext.InternalServerError();
                    }
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                    {
                        Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                        Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                        _logger.LogDebug($"There was a lock mismatch. Received LockId: {lockInfo.OfficeLockId}, Existing LockId {wopiResponse.ExistingLockId} sent in response with 409");
                        if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
                        {
                            // Office Web: This header contains the string representation of the client application that last successfully locked the file using the WOPI LOCK operation.
                            //  For example, Word, PowerPoint, or Excel. This header MUST only be set if a WOPI LOCK has been issued for the file.
                            //ref: https://learn.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/checkfileinfo#x-wopi-lockedbyotherinterface
                            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
                        }
                        return HttpContext.Conflict();
                    }

                    _logger.LogDebug($"Rename successfull. New Name: {wopiResponse.ExistingLockId}, Returning value to OfficeOnline: {Path.GetFileNameWithoutExtension(wopiResponse.RequestedName)}");
                    //wopiFile.Name is returned from API response when rename was successful 
                    var renameFileInfoJson = new
                    {
                        Name = wopiResponse.RequestedName
                    };
                    // The JSON body carries RequestedName from the service response exactly as
                    // returned. The debug log above shows it without its extension.
                    return HttpContext.OkJson(renameFileInfoJson);

                case "PUT_RELATIVE":
                    // Save-as first checks that the caller's lock id matches the source file. A
                    // mismatch stops the request with 409 before any target header is read.
                    wopiResponse = await _fileService.ValidateFileLock(id, sfUrl, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime, lockInfo.OfficeLockId, baseFileInfo.MeldaRixCorrelationId);

                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                    {
                        Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                        Response.Headers.Append("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                        _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response with 409");
                        if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
                        {
                            // Office Web: This header contains the string representation of the client application that last successfully locked the file using the WOPI LOCK operation.
                            //  For example, Word, PowerPoint, or Excel. This header MUST only be set if a WOPI LOCK has been issued for the file.
                            //ref: https://learn.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/checkfileinfo#x-wopi-lockedbyotherinterface
                            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
                        }
                        return HttpContext.Conflict();
                    }

                    var sfSuggestedFileName = Request.Headers["X-WOPI-SuggestedTarget"].FirstOrDefault() ?? string.Empty;
                    var sfRelativeFileName = Request.Headers["X-WOPI-RelativeTarget"].FirstOrDefault() ?? string.Empty;
                    var overWriteTarget = Request.Headers["X-WOPI-OverwriteRelativeTarget"].FirstOrDefault() ?? string.Empty;
                    // Convert.ToBoolean accepts "true" or "false" in any letter case, and a
                    // missing header counts as false. Any other text throws FormatException, and
                    // there is no try block here to catch it.
                    var overWriteFlag = overWriteTarget.HasValue() ? Convert.ToBoolean(overWriteTarget) : false;

                    // Exactly one of X-WOPI-SuggestedTarget and X-WOPI-RelativeTarget must be
                    // present. Both present, or both missing, is answered with 501.
                    if (!string.IsNullOrEmpty(sfSuggestedFileName) && !string.IsNullOrEmpty(sfRelativeFileName))
                    {
                        _logger.LogError($"X-WOPI-SuggestedTarget header and X-WOPI-RelativeTarget header, both present. Id: {id}, SuggestedTarget: {sfSuggestedFileName}, " +
                            $"RelativeTarget: {sfRelativeFileName}");
                        return HttpContext.NotImplemented();
                    }
                    if (string.IsNullOrEmpty(sfSuggestedFileName) && string.IsNullOrEmpty(sfRelativeFileName))
                    {
                        _logger.LogError($"Either X-WOPI-SuggestedTarget or X-WOPI-RelativeTarget header should be present . Id: {id}, SuggestedTarget: {sfSuggestedFileName}, " +
                            $"RelativeTarget: {sfRelativeFileName}");
                        return HttpContext.NotImplemented();
                    }

                    // The suggested-target name is passed with suggestedNamedFile set to false,
                    // and the relative-target name with it set to true. Both calls otherwise pass
                    // the same source file, folder, user, zone and server URL.
                    if (!string.IsNullOrWhiteSpace(sfSuggestedFileName))
                    {
                        wopiResponse = await _fileService.CreateChildFile(HttpContext.Request.Body, id, sfUrl, sfSuggestedFileName, suggestedNamedFile: false, overWriteFlag, baseFileInfo.FileName, baseFileInfo.FolderId, baseFileInfo.UserId, baseFileInfo.MeldaRixSubDomain, baseFileInfo.ZoneId, _domainConfig.WopiServerUrl, logId);
                    }
                    else
                    {
                        wopiResponse = await _fileService.CreateChildFile(HttpContext.Request.Body, id, sfUrl, sfRelativeFileName, suggestedNamedFile: true, overWriteFlag, baseFileInfo.FileName, baseFileInfo.FolderId, baseFileInfo.UserId, baseFileInfo.MeldaRixSubDomain, baseFileInfo.ZoneId, _domainConfig.WopiServerUrl, logId);
                    }
                    // Status mapping: 400 passes through, 409 returns the service message and adds
                    // X-WOPI-Lock only when an existing lock id is known, 200 returns the new file
                    // details, and any other status gives 500.
                    if (wopiResponse.StatusCode == HttpStatusCode.BadRequest)
                    {
                        return HttpContext.BadRequest();
                    }
                    else if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
                    {
                        if (!string.IsNullOrWhiteSpace(wopiResponse.ExistingLockId))
                        {
                            Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                        }
                        return HttpContext.Conflict(wopiResponse.ExceptionMessage);
                    }
                    else if (wopiResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var fileInfo = wopiResponse.FileDetails;

                        if (fileInfo == null)
                        {
                            _logger.LogError($"PUT_RELATIVE response null. StreamId: {id}, logId: {logId}");
                            return HttpContext.InternalServerError();
                        }

                        return HttpContext.OkJson(fileInfo);
                    }
                    return HttpContext.InternalServerError();

                case "GET_SHARE_URL":
                    // Only the readonly URL type is supported, compared case-insensitively. A
                    // missing header becomes an empty string and is answered with 501, the same as
                    // any other type.
                    var urlType = Request.Headers["X-WOPI-UrlType"].FirstOrDefault() ?? string.Empty;

                    if (!urlType.Equals("readonly", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogDebug("GetShareUrl. Sending 501. streamId: " + id + ", logId: " + logId);
                        return HttpContext.NotImplemented();
                    }

                    // A fresh API helper is created here, given the same correlation id the file
                    // service's helper received earlier.
                    var apiHelper = new TplB.Operations.ApiHelper(_domainConfig);
                    apiHelper.CorrelationId = baseFileInfo?.MeldaRixCorrelationId;
                    var wopiResponse1 = await apiHelper.GetShareUrlAsync(id, sfUrl, baseFileInfo.UserId, baseFileInfo.ZoneId, logId);

                    if (wopiResponse1 == null)
                    {
                        _logger.LogError("wopiResponse is null. Sending back 500 for id - " + id + ", logId: " + logId);
                        return HttpContext.InternalServerError();
                    }
                    if (wopiResponse1.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.LogError("Sending back 404 for id - " + id + ", logId: " + logId);
                        return HttpContext.NotFound();
                    }
                    // A 400 from the share URL call is reported to the client as 500, the same as
                    // a server error.
                    if (wopiResponse1.StatusCode == HttpStatusCode.BadRequest || wopiResponse1.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        _logger.LogError("Sending back 500 for id - " + id + ", logId: " + logId);
                        return HttpContext.InternalServerError();
                    }
                    var shareInfo = wopiResponse1.ShareDetails;

                    if (shareInfo == null)
                    {
                        _logger.LogError("GetShareUrl ShareInfo is null. Sending back 500 for streamId - " + id + ", logId: " + logId);
                        return HttpContext.InternalServerError();
                    }
                    _logger.LogDebug($"GetShareUrl successfull. Returning value to OfficeOnline: ShareUrl: {wopiResponse1.ShareDetails.ShareUrl.ToString()}, streamId: {id}, logId: {logId}");
                    return HttpContext.OkJson(shareInfo);

                case "DELETE":
                    // DeleteFile receives no lock id from the request, only the stream id, URL,
                    // user, zone and request time. A 409 from it is reported with the existing
                    // lock id and reason.
                    wopiResponse = await _fileService.DeleteFile(id, sfUrl, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime);
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
                    {
                        _logger.LogError("Sending back 404 for streamId - " + id + ", logId: " + logId);
                        return HttpContext.NotFound();
                    }
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
                    {
                        return HttpContext.InternalServerError();
                    }
                    if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
                    {
                        Response.Headers.Add("X-WOPI-Lock", wopiResponse.ExistingLockId);
                        Response.Headers.Add("X-WOPI-LockFailureReason", "There is a LockMismatch. This item is locked with a different LockId.");
                        _logger.LogDebug("Existing LockId " + wopiResponse.ExistingLockId + " sent in response with 409");
                        if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
                        {
                            // Office Web: This header contains the string representation of the client application that last successfully locked the file using the WOPI LOCK operation.
                            //  For example, Word, PowerPoint, or Excel. This header MUST only be set if a WOPI LOCK has been issued for the file.
                            //ref: https://learn.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/rest/files/checkfileinfo#x-wopi-lockedbyotherinterface
                            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
                        }
                        return HttpContext.Conflict();
                    }
                    _logger.LogDebug("DELETE successfull. streamId: " + id);
                    return Results.Ok();

                // Every name in SecondaryOperations has a case above, so adding a name to that set
                // also needs a matching case here, or the request ends in this 500.
                default:
                    _logger.LogError($"Operation - {context.Operation} doesn't match to any known value in PerformSecondaryOperation() for streamId: {id}, logId: {logId}");
                    return HttpContext.InternalServerError();

            }
        }
    }
}
