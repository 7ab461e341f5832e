/*
 * Implements the WOPI file endpoints a document editor calls: file info, lock operations, reading
 * and writing contents, ecosystem lookup and ancestry. Every action reads BaseFileInfo, LogId and
 * CompleteWopiAppUrl from HttpContext.Items and casts them without checking, so an earlier
 * pipeline stage must store them before any action runs. A POST on the file route is dispatched by
 * its X-WOPI-Override header: GET_LOCK, RENAME_FILE, DELETE, PUT_RELATIVE and GET_SHARE_URL go to
 * PerformSecondaryOperation, and LOCK, UNLOCK and REFRESH_LOCK are handled inline. The lock state
 * and the two timestamps are instance fields, so within one request they are shared by whichever
 * action and helper run.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Security;
using MeldaRix.Storage.Wopi.Models;
using System.Net;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.Http;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using MeldaRix.Api.Client.Models;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.StorageCenter.Wopi.Controllers;

/// <summary>
/// ServiceFilter resolves WopiActionFilter from dependency injection, so that filter type must be
/// registered in the service container or every request to this controller fails.
/// </summary>
[ServiceFilter(typeof(WopiActionFilter))]
[WopiTokenFamily(WopiTokenFamily.Files)]
[ApiController]
public class FilesController : ControllerBase
{
  /// <summary>
  /// Built in the constructor from the domain config. It handles zone ids, share detection,
  /// user-info parsing and backend download URLs.
  /// </summary>
  private readonly Storage.Wopi.Server.BusinessLogic.Utils _utils;
  private readonly EcoSystemService _ecoSystemService;
  private readonly FileService _fileService;
  private readonly IOperationContextService _operationContextService;
  /// <summary>
  /// This field and firstRequestTime are taken back to back when the controller is constructed, so
  /// they hold nearly the same UTC instant. ASP.NET Core creates controllers per request by
  /// default, so both act as the request's timestamp, and lock calls use it.
  /// </summary>
  private readonly DateTime currentTime = DateTime.Now.ToUniversalTime();
  private readonly DateTime firstRequestTime = DateTime.Now.ToUniversalTime();
  private readonly IConfig _domainConfig;
  private readonly WopiServerOptions _wopiOptions;
  private readonly ILogger<FilesController> _logger;
  /// <summary>
  /// Holds the lock state for this request. PerformFileOperation, Contents and
  /// PerformSecondaryOperation each overwrite OfficeLockId from the request before calling the file
  /// service. The LOCK path also sets OwnerId, and the service calls may fill fields such as
  /// SfLockId.
  /// </summary>
  private readonly WopiLockInfo lockInfo = new WopiLockInfo();

  /// <summary>
  /// Uses the default case-sensitive comparer, so an override of "get_lock" does not match here. It
  /// would instead reach the lock-id check and then the unknown-override branch.
  /// </summary>
  private static readonly HashSet<string> SecondaryOperations = new HashSet<string>
    {"GET_LOCK", "RENAME_FILE", "DELETE", "PUT_RELATIVE", "GET_SHARE_URL"};

  /// <summary>
  /// Each of the four parameters is null-checked except wopiOptions. wopiConfig is used only to
  /// derive the domain config that all the services in this class share.
  /// </summary>
  public FilesController(IOperationContextService operationContextService,
    IWopiConfig wopiConfig,
    IOptionsSnapshot<WopiServerOptions> wopiOptions,
    ILogger<FilesController> logger)
  {
    _operationContextService =
      operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
    wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));
    // IOptionsSnapshot gives the options as bound for the current request scope.
    // DownloadFileFromSC, WhitelistedSubdomains and CoAuthEnabled are read from this value.
    _wopiOptions = wopiOptions.Value;
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    // The domain config is built once and passed to the helpers below. It is also used by the
    // ApiHelper instances that CheckFileInfo and GET_SHARE_URL create for each call.
    _domainConfig = wopiConfig.ToDomainConfig();
    _utils = new Storage.Wopi.Server.BusinessLogic.Utils(_domainConfig, null);
    _ecoSystemService = new EcoSystemService(_domainConfig);
    _fileService = new FileService(_domainConfig, null, null, null);
  }


  /// <summary>
  /// CheckFileInfo fetches fresh file metadata and an access token from the backend, then builds
  /// download, save and embedded-view URLs. It returns the result as a WOPI file JSON object.
  /// </summary>
  [HttpGet]
  [Route("~/wopi/files/{id}")]
  [Route("~/wopiserver/wopi/files/{id}")]
  public async Task<IResult> CheckFileInfo(string id)
  {
    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;

    // Sets the correlation id on the shared file service's helper, so that backend calls made
    // through _fileService carry it.
    _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);
    MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithOperation("CheckFileInfo")
      .WithItemId(id!));

    var zoneId = _utils.GetCompleteZoneId(baseFileInfo?.ZoneId);
    var meldaRixUrl = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');
    string shareId = null;
    var IsShareRequest = false;

    // A share request is detected from the user name alone. For such requests, the UserId slot
    // holds the share id, which is why it is copied into shareId.
    if (_utils.IsShareRequest(baseFileInfo.UserName) == true)
    {
      shareId = baseFileInfo.UserId;
      IsShareRequest = true;
    }

    var apiHelper = new ApiHelper(_domainConfig);
    apiHelper.CorrelationId = baseFileInfo?.MeldaRixCorrelationId;

    var (isValid, userId, displayName) = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
    // On a share edit, the user id parsed from UserInfo identifies the caller. Otherwise the
    // UserId from the token info is used, which for a share view is the share id.
    var isShareEditRequest = _utils.IsShareEditRequest(IsShareRequest, baseFileInfo.WopiAction);
    string ? sfUserId = isShareEditRequest ? userId : baseFileInfo.UserId;
    
    // Bootstraps from the backend, returning updated file info, an access token and host context
    // in one call.
    var bootStrapOperationsResult = await apiHelper.GetBaseFileInfoAsync(id!, meldaRixUrl, zoneId!, baseFileInfo.WopiAction, sfUserId, shareId, baseFileInfo.FileId, logId, IsShareRequest);

    // When the bootstrap gives no usable file info, the original token info is kept so the
    // response can still be built. The failure is only logged, not returned to the caller.
    if (bootStrapOperationsResult != null && bootStrapOperationsResult.BaseFileInfo != null)
    {
      baseFileInfo = bootStrapOperationsResult.BaseFileInfo;
    }
    else
    {
      _logger.LogError($"CheckFileInfo - null response or BFI object from GetbaseFileInfo, trying to continue with original BFI. streamId: {id}, userId: {sfUserId}, shareId: {shareId}");
    }
    var accessToken = bootStrapOperationsResult?.BootStrapAccessTokenInfo?.AccessTokenInfo?.AccessToken;

    // A missing token is only logged. The embedded view URL below is then built with a null token.
    if (string.IsNullOrEmpty(accessToken))
    {
      _logger.LogError("CheckFileInfo - access_token returned from GetbaseFileInfo() is null. streamId: " + id + ".");
    }

    // https://docs.microsoft.com/en-us/microsoft-365/cloud-storage-partner-program/online/building-hosting-partners-for-embedding
    var wopiSrcUrl = _fileService.GetWopiSrcUrl(id);
    // Built before the share-user rename and the host rewrite below, so it uses the values as they
    // came back from the bootstrap.
    var hostEmbeddedViewUrl = _fileService.GetHostEmbeddedViewUrl(completeWopiAppUrl!, accessToken!, wopiSrcUrl!, id!, logId!);
    
    // Runs only for ACCESS_SHARE with no user name. The placeholder name is then also swapped into
    // the UserInfo text in place of the display name parsed from it. When that display name is
    // blank, UserInfo is left unchanged.
    if (string.IsNullOrEmpty(baseFileInfo?.UserName) && FileAction.ACCESS_SHARE.ToString().Equals(baseFileInfo.WopiAction, StringComparison.OrdinalIgnoreCase))
    {
      // in case MeldaRix doesn't return user info in share view scenario, we are updating the user name here
      baseFileInfo.UserName = "MeldaRix Share User";
      (isValid, userId, displayName) = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
      baseFileInfo.UserInfo = !string.IsNullOrWhiteSpace(displayName) ? baseFileInfo.UserInfo.Replace(displayName, "MeldaRix Share User") : baseFileInfo.UserInfo;
    }
    
    // With DownloadFileFromSC on, DownloadUrl is left empty. Otherwise it points at the backend
    // download API for the stream id.
    var downloadUrl = _wopiOptions.DownloadFileFromSC == true ? string.Empty : _utils.CreateMeldaRixDownloadApiUrl(id, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, "*wopi-onprem", baseFileInfo.MeldaRixCorrelationId);
    // For share access, the save URL targets FileId; otherwise it targets the stream id from the
    // route.
    var fileId = FileAction.ACCESS_SHARE.ToString().Equals(baseFileInfo.WopiAction, StringComparison.OrdinalIgnoreCase) ? baseFileInfo.FileId : id;
    // With BlockDownloadAndPrint set, no save URL is produced at all. Otherwise it targets fileId,
    // which is chosen on the line above.
    var saveUrl = baseFileInfo.BlockDownloadAndPrint ? string.Empty : _utils.CreateMeldaRixDownloadApiUrl(fileId, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, "*wopi-onprem-sendnotifications", baseFileInfo.MeldaRixCorrelationId);
    // This host rewrite must come after the two URLs above are built, so that they keep the
    // original host. For example, "acme.sf-api.com" becomes "acme.meldarix.com".
    baseFileInfo.MeldaRixUrl = _utils.ValidateUrl(baseFileInfo.MeldaRixUrl.Replace(".sf-api", ".meldarix"));

    // The "ReadOnly" list and the host context from the bootstrap go into the WOPI file. It is the
    // only object this action returns.
    var wopiFile = SFToWopiConverter.CreateWopiFileFromRawFileData(id, downloadUrl, saveUrl, baseFileInfo, new List<string> { "ReadOnly" }, null, null, bootStrapOperationsResult?.SFHostContext);
    wopiFile.HostEmbeddedViewUrl = hostEmbeddedViewUrl;

    // The option is a semicolon-separated list compared without regard to case. For example,
    // "alpha;Beta" matches a subdomain of "beta". A match turns off the edit license check for
    // this file.
    if (_wopiOptions.WhitelistedSubdomains.Split(';').Contains(baseFileInfo.MeldaRixSubDomain, StringComparer.OrdinalIgnoreCase))
    {
      _logger.LogInformation($"Subdomain is whitelisted. Disabling O365 license check. Id: {id}, LogId: {logId}, SubDomain: {baseFileInfo.MeldaRixSubDomain}");
      wopiFile.LicenseCheckForEditIsEnabled = false;
    }

    // URLs are passed through LogRedaction before logging, so the debug lines do not print them in
    // full.
    _logger.LogDebug($"File details for StreamId: {id}--> FileId: {baseFileInfo.FileId}, FileHash: {wopiFile.Version}, FileSize: {baseFileInfo.FileSizeInBytes}, FileUrl: {LogRedaction.RedactUrl(wopiFile.FileUrl?.ToString())}. " +
                      $"DownloadUrl: {LogRedaction.RedactUrl(wopiFile.DownloadUrl?.ToString())}, FolderId: {baseFileInfo.FolderId}, WopiAction: {baseFileInfo.WopiAction}, LogId: {logId}, HostEditUrl: {LogRedaction.RedactUrl(wopiFile.HostEditUrl?.ToString())}, " +
                      $"HostViewUrl: {LogRedaction.RedactUrl(wopiFile.HostViewUrl?.ToString())}, ZoneId: {baseFileInfo.ZoneId}");

    _logger.LogDebug($"Account details for StreamID: {id}--> \n\tSupportsCICO: {baseFileInfo.SupportsCICO}, SFSubDomain: {baseFileInfo.MeldaRixSubDomain}, MeldaRixControlPlane: {baseFileInfo.MeldaRixControlPlane}, " +
                      $"BlockDownloadAndPrint: {baseFileInfo.BlockDownloadAndPrint}, CoauthEnabledAccount: {baseFileInfo.CoauthEnabled}, ServerSupportsCoauth: {_wopiOptions.CoAuthEnabled}, LogId: {logId}");

    _logger.LogDebug($"User details for StreamID: {id}--> \n\tUserId: {baseFileInfo.UserId}, CanUserEdit: {baseFileInfo.CanUserEdit}, " +
                      $"CanUserRename: {baseFileInfo.CanUserRename}, LogId: {logId}");

    return HttpContext.OkJson(wopiFile);
  }

  /// <summary>
  /// PerformFileOperation handles POST lock operations. The X-WOPI-Override header selects the
  /// operation, and X-WOPI-Lock supplies the lock id. The backend result maps to 200, 400, 404,
  /// 409, 500 or 501.
  /// </summary>
  [HttpPost]
  [Route("~/wopi/files/{id}")]
  [Route("~/wopiserver/wopi/files/{id}")]
  public async Task<IResult> PerformFileOperation(string id)
  {
    // Rejects ids that are empty or fail FileIdRegex before any context items are read or backend
    // calls are made.
    if (string.IsNullOrWhiteSpace(id) || !Storage.Wopi.Server.BusinessLogic.Utils.FileIdRegex.IsMatch(id))
    {
      return HttpContext.BadRequest("Invalid FileId");
    }

    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;

    _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);
    var mediumContext = _operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithItemId(id!);
    var context = mediumContext;

    if (!string.IsNullOrWhiteSpace(context.WopiOverride))
    {
      // Records the override as the operation name. PerformSecondaryOperation switches on
      // context.Operation, so this must happen before the dispatch below.
      context.WithOperation(context.WopiOverride);
    
      // Secondary operations are dispatched before the lock-id check, so they do not need
      // X-WOPI-Lock to reach their handlers.
      if (SecondaryOperations.Contains(context.WopiOverride))
      {
        return await PerformSecondaryOperation(context, baseFileInfo, logId!);
      }
      else if (context.WopiOverride == "PUT_USER_INFO")
      {
        _logger.LogInformation($"PerformFileOperation() called for operation {context.WopiOverride}, streamId - {id}, LogId: {logId}");
        return HttpContext.NotImplemented();
      }
    
      // Every remaining operation (LOCK, UNLOCK, REFRESH_LOCK and unknown values) needs a
      // non-blank lock id, or gets 400.
      if (string.IsNullOrWhiteSpace(context.OfficeLockId))
      {
        _logger.LogError($"OfficeLockId is null in PerformFileOperation() for streamId: {id}. \nOperation requested is {context.WopiOverride}");
        return HttpContext.BadRequest("X-WOPI-Lock was not provided or was empty");
      }
    
      lockInfo.OfficeLockId = context.OfficeLockId;
      MetricsUtils.LogDataForMetrics(context);
      // The parsed user id is used only by the LOCK branch, to set the lock owner.
      var (isValid, userId, displayName) = _utils.ExtractUserInfo(baseFileInfo.UserInfo);
    
      try
      {
        WopiResponse? wopiResponse;
        var completeFileFolderPath = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

        switch (context.WopiOverride)
        {
          // UNLOCK returns the file version on 200. On 409 it returns the existing lock id and a
          // reason. Statuses other than 200, 409, 404 and 500 fall through to the 200 at the end
          // of the switch.
          case "UNLOCK":
            _logger.LogInformation($"PerformFileOperation() called for operation UNLOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, " +
                                   $"currentRequestTime: {currentTime}, logId: {logId}");
            string unlockItemVersion;
            (wopiResponse, unlockItemVersion) = await _fileService.UnlockFile(id!, baseFileInfo, lockInfo, currentTime, completeFileFolderPath, logId);
            if (wopiResponse.StatusCode == HttpStatusCode.OK)
            {
              Response.Headers.Append("X-WOPI-ItemVersion", unlockItemVersion);
            }

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
            {
              Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
              // The failure reason depends on LockedByOtherInterface. When it is blank, the file
              // is reported as not locked. When it is set, the file is reported as locked under a
              // different id.
              var lockFailureReason = string.IsNullOrWhiteSpace(wopiResponse.LockedByOtherInterface)
                ? "There is a LockMismatch. This item is not locked."
                : "There is a LockMismatch. This item is locked with a different LockId.";
              Response.Headers.Append("X-WOPI-LockFailureReason", lockFailureReason);
              _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response with 409. logId: {logId}");
              return HttpContext.Conflict();
            }

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
            {
              _logger.LogError($"Sending back 404 for streamId - {id}, logId: {logId}");
              return HttpContext.NotFound();
            }

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
            {
              _logger.LogError($"There was a an internal error in UNLOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
              return HttpContext.InternalServerError();
            }

            break;

          case "LOCK":
            // X-WOPI-OldLock turns LOCK into an unlock-and-relock. For example, with OldLock "A"
            // and Lock "B", lockInfo carries "A" and "B" is passed as the new id. Only a 409 is
            // returned early, and every other status ends in 200.
            var officeLockIdOld = Request.Headers["X-WOPI-OldLock"].FirstOrDefault();

            if (officeLockIdOld.HasValue())
            {
              _logger.LogInformation($"PerformFileOperation() called for operation UnlockAndRelockFile, streamId - {id}, OfficeLockIdOld: {officeLockIdOld}, " +
                                     $"officeLockIdNew: {lockInfo.OfficeLockId}, currentRequestTime: {currentTime}, LogId: {logId}");
              lockInfo.OfficeLockId = officeLockIdOld;
              wopiResponse = await _fileService.UnlockAndRelockFile(id!, lockInfo, context.OfficeLockId, currentTime, completeFileFolderPath, baseFileInfo.MeldaRixCorrelationId);
              if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
              {
                Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
                Response.Headers.Append("X-WOPI-LockFailureReason",
                  "There is a LockMismatch. This item is locked with a different LockId.");
                _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response with 409");
                return HttpContext.Conflict();
              }

              _logger.LogDebug($"UnlockAndRelockFile executed successfully. StreamId: {id}, sfLockId: {lockInfo.SfLockId}, officeLockIdNew: {lockInfo.OfficeLockId}, logId: {logId}");
              break;
            }

            _logger.LogInformation($"PerformFileOperation() called for operation LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, firstRequestTime: {firstRequestTime}, " +
                             $"currentRequestTime: {currentTime}, logId: {logId}");

            // Guest users have no parsed user id, so the owner falls back to the UserId from the
            // token info.
            lockInfo.OwnerId = isValid ? userId : baseFileInfo.UserId; //Setting it here correctly for guest users. It will be otherwise null when MeldaRix Id Not Known

            wopiResponse = await _fileService.LockFile(id!, lockInfo, baseFileInfo, firstRequestTime, currentTime, completeFileFolderPath, logId);
            // The version header uses the latest hash when present and the latest file id
            // otherwise. It is appended before the conflict check, so a 409 carries it too.
            Response.Headers.Append("X-WOPI-ItemVersion", string.IsNullOrWhiteSpace(wopiResponse.SFLatestFileHash) ? wopiResponse.SFLatestFileId : wopiResponse.SFLatestFileHash);
            _logger.LogDebug($"PerformFileOperation() called for operation LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, logId: {logId}, " +
                             $"LatestFileId: {wopiResponse.SFLatestFileId}, LatestFileHash: {wopiResponse.SFLatestFileHash}");

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
            {
              Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
              Response.Headers.Append("X-WOPI-LockFailureReason",
                "There is a LockMismatch. This item is locked with a different LockId.");
              _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response with 409. logId: {logId}");
              return HttpContext.Conflict();
            }

            break;

          // REFRESH_LOCK uses the same status mapping as UNLOCK, apart from the version header.
          // Statuses other than 409, 404 and 500 end in 200.
          case "REFRESH_LOCK":
            _logger.LogInformation($"PerformFileOperation() called for operation REFRESH_LOCK, streamId - {id}, OfficeLockId: {lockInfo.OfficeLockId}, " +
                             $"currentRequestTime: {currentTime}, logId: {logId}");


            wopiResponse = await _fileService.RefreshLockOnFileAsync(id!, lockInfo, currentTime, completeFileFolderPath);

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
            {
              Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
              Response.Headers.Append("X-WOPI-LockFailureReason",
                "There is a LockMismatch. This item is locked with a different LockId.");
              _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response along with 409. logId {logId}");
              return HttpContext.Conflict();
            }

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
            {
              _logger.LogError($"Sending back 404 for streamId - {id}, logId: {logId}");
              return HttpContext.NotFound();
            }

            if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
            {
              _logger.LogError($"There was a an internal error in REFRESH_LOCK operation for streamId - {id}, logId: {logId}. Sending back 500");
              return HttpContext.InternalServerError();
            }

            break;

          // An override that is non-blank and has a lock id, but names no known operation, ends
          // here with 500 rather than 501.
          default:
            _logger.LogError($"X-WOPI-Override header - {context.WopiOverride} doesn't match to any known value in " +
                             $"PerformFileOperation() for streamId: {id}, logId: {logId}");
            return HttpContext.InternalServerError();
        }

        return HttpContext.Ok();
      }
      catch (Exception ex)
      {
        _logger.LogError($"Exception thrown for X-WOPI-Override={context.WopiOverride} for streamId: {id}, " +
                         $"logId: {logId}, \nException: {LogRedaction.DescribeException(ex)}");

        // An exception whose HResult equals 409 is reported as a conflict. Any other exception
        // becomes 500.
        if (ex.HResult == Convert.ToInt32(HttpStatusCode.Conflict)) return HttpContext.Conflict();

        return HttpContext.InternalServerError();
      }
    }

    // Reached only when X-WOPI-Override is missing or blank.
    _logger.LogError($"X-WOPI-Override header is null in PerformFileOperation() for streamId: {id}");
    return HttpContext.InternalServerError();
  }

  /// <summary>
  /// Returns the file contents
  /// </summary>
  /// <response code="200">Success</response>
  /// <response code="500">Internal Server error</response>
  [HttpPost]
  [Route("~/wopi/files/{id}/contents")]
  [Route("~/wopiserver/wopi/files/{id}/contents")]
  public async Task<IResult> Contents(string id)
  {
    // Contents (PutFile) writes the request body to the file. A non-zero recorded size takes the
    // existing-file path, and zero takes the new-file path.
    if (string.IsNullOrWhiteSpace(id) || !Storage.Wopi.Server.BusinessLogic.Utils.FileIdRegex.IsMatch(id))
    {
      return HttpContext.BadRequest("Invalid FileId");
    }

    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;
    _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);

    var context = _operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithItemId(id!)
      .WithOperation("PUT");

    MetricsUtils.LogDataForMetrics(context);
    // A missing lock id becomes an empty string rather than null before it is handed to the file
    // service.
    lockInfo.OfficeLockId = !string.IsNullOrWhiteSpace(context.OfficeLockId) ? context.OfficeLockId : string.Empty;

    // The recorded size picks the path. For example, a size of 0 treats the target as a new, empty
    // file and goes to WriteContentsForNewFile, while 1 or more overwrites an existing file.
    if (Convert.ToInt64(baseFileInfo.FileSizeInBytes) > 0)
    {
      var response = await _fileService.WriteContentsForExistingFile(HttpContext.Request.Body, id, baseFileInfo, lockInfo.OfficeLockId, currentTime, logId);

      // On success, the new hash is returned as X-WOPI-ItemVersion.
      if (response.success)
      {
        Response.Headers.Append("X-WOPI-ItemVersion", response.hash);
        return HttpContext.Ok();
      }

      // A rename-conflict outcome is reported as 500, not 409, so it carries no lock headers.
      if (response.isTargetRenameConflictFile)
      {
        return HttpContext.InternalServerError();
      }

      // Any other failure is treated as a lock mismatch, and the service's existing lock id and
      // error message are returned with 409.
      Response.Headers.Append("X-WOPI-Lock", response.existinglockId);
      Response.Headers.Append("X-WOPI-LockFailureReason", response.errorMsg);

      return HttpContext.Conflict();
    }
    else
    {
      try
      {
        var response = await _fileService.WriteContentsForNewFile(HttpContext.Request.Body, id, baseFileInfo, lockInfo.OfficeLockId, logId);
        if (response.success)
        {
          Response.Headers.Append("X-WOPI-ItemVersion", response.hash);
          return HttpContext.Ok();
        }
        else
        {
          Response.Headers.Append("X-WOPI-Lock", response.existingLockId);
          Response.Headers.Append("X-WOPI-LockFailureReason", response.exceptionMessage);
          return HttpContext.Conflict();
        }
      }
      catch (UnauthorizedAccessException ex)
      {
        _logger.LogError($"UnauthorizedAccessException thrown in WriteContentsForNewFile for streamId: {id}, \tcorrelationId: {logId}  \nException: {LogRedaction.DescribeException(ex)}");
        return HttpContext.NotFound();
      }
      catch (Exception ex)
      {
        _logger.LogError($"Exception thrown in WriteContentsForNewFile for streamId: {id}, \nException: {LogRedaction.DescribeException(ex)}, \tcorrelationId: {logId}");
        return HttpContext.InternalServerError();
      }
    }
  }

  /// <summary>
  ///     Retrieves file from Storage Center
  /// </summary>
  /// <response code="200">File Content</response>
  /// <response code="500">File not found in Storage Center</response>
  [HttpGet]
  [Route("~/wopi/files/{id}/contents")]
  [Route("~/wopiserver/wopi/files/{id}/contents")]
  public async Task<IResult> GetFile(string? id)
  {
    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;
    _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);
    MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithItemId(id!)
      .WithOperation("GetFile (Get Contents)"));

    // GetFile streams the file from the backend together with its hash. A null stream means the
    // download failed and is answered with 500.
    var (stream, fileHash) = await _fileService.GetFileFromSFAsync(id!, logId!, baseFileInfo);

    if (stream != null)
    {
      Response.Headers.Append("X-WOPI-ItemVersion", fileHash);
      _logger.LogDebug($"Returning success from GetFile. id: {id}, logId: {logId}, zoneId: {baseFileInfo.ZoneId}");
      // The body is sent as raw octet-stream, and the hash header identifies the version that was
      // served.
      return HttpContext.OkStream(stream, "application/octet-stream");
    }

    _logger.LogError($"Downloaded stream from S3 is null for streamId: {id}, logId: {logId}, zoneId: {baseFileInfo.ZoneId}");
    return HttpContext.InternalServerError();
  }

  /// <summary>
  /// Returns ecosystem of the file
  /// </summary>
  /// <param name="id"></param>
  /// <response code="200">Success</response>
  /// <returns></returns>
  [HttpGet]
  [Route("~/wopi/files/{id}/ecosystem_pointer")]
  [Route("~/wopiserver/wopi/files/{id}/ecosystem_pointer")]
  public IResult GetEcosystem(string id)
  {
    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;

    var context = _operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithItemId(id!)
      .WithOperation("GetEcosystem_File");

    // Metrics logging happens inside the try, so a failure there also yields 500. The ecosystem
    // lookup is synchronous.
    try
    {
      MetricsUtils.LogDataForMetrics(context);
      var ecosystem = _ecoSystemService.GetEcosystem(id, baseFileInfo.MeldaRixUrl, baseFileInfo.ZoneId, baseFileInfo.UserId, baseFileInfo.MeldaRixCorrelationId);
      return HttpContext.OkJson(ecosystem);
    }
    catch (Exception ex)
    {
      _logger.LogError($"Exception thrown in GetEcosystem for id: {id}, logId: {logId}, \nException: {LogRedaction.DescribeException(ex)}");
      return HttpContext.InternalServerError();
    }
  }

  /// <summary>
  ///  API in the file level of checkFileInfo.
  /// </summary>
  /// <param name="id"></param>
  /// <returns></returns>
  [HttpGet]
  [Route("~/wopi/files/{id}/ancestry")]
  [Route("~/wopiserver/wopi/files/{id}/ancestry")]
  public async Task<IResult> EnumerateAncestors(string id)
  {
    var baseFileInfo = (BaseFileInfo)HttpContext.Items["BaseFileInfo"]!;
    var logId = (string)HttpContext.Items["LogId"]!;
    var completeWopiAppUrl = (string)HttpContext.Items["CompleteWopiAppUrl"]!;
    _fileService.apiHelper.SetCorrelationId(baseFileInfo?.MeldaRixCorrelationId);
    var context = _operationContextService.Get(Request)
      .WithUserId(baseFileInfo!.UserId)
      .WithItemId(id!)
      .WithOperation("EnumerateAncestors_File");
    try
    {
      MetricsUtils.LogDataForMetrics(context);
      var ancestorsInfo = await _fileService.EnumerateAncestors(id, baseFileInfo, logId);
      _logger.LogDebug($"EnumerateAncestors executed successfully for Id: {id}. logId: {logId}");
      return HttpContext.OkJson(ancestorsInfo);
    }
    catch (ODataException ex)
    {
      // Two known "not found" messages mean the item was moved or deleted, so the result is 404.
      // Any other OData failure is 500.
      if (ex.Message.Contains("Item not found") || ex.Message.Contains("The item that you requested could not be found in the system"))
      {
        _logger.LogInformation($"Item moved or deleted in MeldaRix. StreamId: {id}");
        return HttpContext.NotFound();
      }
      else
      {
        _logger.LogError($"MeldaRix OdataException thrown in EnumerateAncestors() for streamId: {id}. \nException is {LogRedaction.DescribeException(ex)}");
        return HttpContext.InternalServerError();
      }
    }
    catch (Exception ex)
    {
      _logger.LogError($"Exception thrown in EnumerateAncestors for id: {id}, logId: {logId}, \nException: {LogRedaction.DescribeException(ex)}");
      return HttpContext.InternalServerError();
    }
  }

  /// <summary>
  /// PerformSecondaryOperation handles the five overrides in SecondaryOperations. The caller has
  /// already set context.Operation to the override value, and this method switches on that value.
  /// Unlike the lock operations, the lock id here may be null or empty, because the caller does not
  /// check it first.
  /// </summary>
  private async Task<IResult> PerformSecondaryOperation(IOperationContext context, BaseFileInfo baseFileInfo, string logId)
  {
    var id = context.ItemId;
    var wopiResponse = new WopiResponse();
    // Copies the possibly empty lock id into the shared lockInfo. RENAME_FILE and PUT_RELATIVE
    // read it from there.
    lockInfo.OfficeLockId = context.OfficeLockId;
    MetricsUtils.LogDataForMetrics(context);
    var completeFileFolderPath = baseFileInfo.MeldaRixUrl.TrimEnd('\\', '/');

    switch (context.Operation)
    {
      // On 409, X-WOPI-Lock is not sent, only the failure reason and, if known, the other
      // interface holding the lock. On any other status, the existing lock id is returned with
      // 200.
      case "GET_LOCK":
        wopiResponse = await _fileService.GetExistingLockInfo(id, currentTime, completeFileFolderPath, baseFileInfo.UserId, baseFileInfo.ZoneId);
        _logger.LogDebug($"Returning data from GET_LOCK, streamId - {id}, officeLockId: {wopiResponse.ExistingLockId}, HttpStatusCode: {wopiResponse.StatusCode}");
        if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
        {
          Response.Headers.Append("X-WOPI-LockFailureReason",
            "There is a LockMismatch. This item is locked with a different LockId.");
          _logger.LogDebug($"Sending back 409 for GET_LOCK operation. StreamId: {id}");
          if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
          {
            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
          }
          return HttpContext.Conflict();
        }
        Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
        return HttpContext.Ok();

      case "RENAME_FILE":
        // A missing X-WOPI-RequestedName header becomes an empty string and is passed on to the
        // service as is.
        var requestedName = Request.Headers["X-WOPI-RequestedName"].FirstOrDefault() ?? string.Empty;
        _logger.LogInformation($"StreamID: {id}, requestedName: {requestedName}");
        wopiResponse = await _fileService.RenameFile(id, lockInfo.OfficeLockId, completeFileFolderPath, baseFileInfo.UserId, baseFileInfo.ZoneId, baseFileInfo.FileName, requestedName, currentTime, logId, baseFileInfo.MeldaRixCorrelationId);
        // Checks run in the order 400, 404, 500, 409. A 400 returns the service's message in
        // X-WOPI-InvalidFileNameError, and any unmatched status is treated as success.
        if (wopiResponse.StatusCode.Equals(HttpStatusCode.BadRequest))
        {
          _logger.LogError($"Sending back 400 for streamId - {id}, logId: {logId}");
          Response.Headers.Append("X-WOPI-InvalidFileNameError",
            wopiResponse.ExceptionMessage);
          return HttpContext.BadRequest("Specified name is illegal");
        }

        if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
        {
          _logger.LogError($"Sending back 404 for streamId - {id}, logId: {logId}");
          return HttpContext.NotFound();
        }

        if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
        {
          return HttpContext.InternalServerError();
        }

        if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
        {
          Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
          Response.Headers.Append("X-WOPI-LockFailureReason",
            "There is a LockMismatch. This item is locked with a different LockId.");
          _logger.LogDebug($"There was a lock mismatch. Received LockId: {lockInfo.OfficeLockId}, Existing LockId {wopiResponse.ExistingLockId} " +
                           $"sent in response with 409");
          if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
          {
            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
          }
          return HttpContext.Conflict();
        }

        _logger.LogDebug($"Rename successfull. New Name: {wopiResponse.ExistingLockId}, Returning value to OfficeOnline: {Path.GetFileNameWithoutExtension(wopiResponse.RequestedName)}");
        // Returns the name that the service reports as applied, which may differ from the
        // requested header value.
        return HttpContext.OkJson(new { Name = wopiResponse.RequestedName });

      case "PUT_RELATIVE":
        // The lock is validated before the headers are read, so a mismatch returns 409 without
        // reading the request body.
        wopiResponse = await _fileService.ValidateFileLock(id, completeFileFolderPath, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime, lockInfo.OfficeLockId, baseFileInfo.MeldaRixCorrelationId);
        if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
        {
          Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
          Response.Headers.Append("X-WOPI-LockFailureReason",
            "There is a LockMismatch. This item is locked with a different LockId.");
          _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response with 409");
          if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
          {
            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
          }
          return HttpContext.Conflict();
        }

        var suggestedTarget = Request.Headers["X-WOPI-SuggestedTarget"].FirstOrDefault() ?? string.Empty;
        var relativeTarget = Request.Headers["X-WOPI-RelativeTarget"].FirstOrDefault() ?? string.Empty;
        var overwriteRelativeTargetValue = Request.Headers["X-WOPI-OverwriteRelativeTarget"].FirstOrDefault() ?? string.Empty;
        // bool.Parse accepts only "true" or "false", in any letter case. Any other non-empty value
        // throws FormatException.
        var overwriteRelativeTarget = overwriteRelativeTargetValue.HasValue() ? bool.Parse(overwriteRelativeTargetValue) : false;
        // Exactly one of SuggestedTarget and RelativeTarget must be given. Both, or neither,
        // yields 501.
        if (!string.IsNullOrEmpty(suggestedTarget) && !string.IsNullOrEmpty(relativeTarget))
        {
          _logger.LogError($"X-WOPI-SuggestedTarget header and X-WOPI-RelativeTarget header, both present. Id: {id}, SuggestedTarget: {suggestedTarget}, " +
                           $"RelativeTarget: {relativeTarget}");
          return HttpContext.NotImplemented();
        }

        if (suggestedTarget == string.Empty && relativeTarget == string.Empty)
        {
          _logger.LogError($"Either X-WOPI-SuggestedTarget or X-WOPI-RelativeTarget header should be present . Id: {id}, SuggestedTarget: {suggestedTarget}, " +
                           $"RelativeTarget: {relativeTarget}");
          return HttpContext.NotImplemented();
        }

        if (!string.IsNullOrWhiteSpace(suggestedTarget))
        {
          // The fifth argument is false for a suggested target and true for a relative target.
          // Apart from that flag and the target name, the two calls pass the same arguments.
          wopiResponse = await _fileService.CreateChildFile(
            HttpContext.Request.Body, id, completeFileFolderPath, suggestedTarget, false, overwriteRelativeTarget,
            baseFileInfo.FileName, baseFileInfo.FolderId, baseFileInfo.UserId, baseFileInfo.MeldaRixSubDomain, baseFileInfo.ZoneId, _domainConfig.WopiServerUrl, logId);
        }
        else
        {
          wopiResponse = await _fileService.CreateChildFile(HttpContext.Request.Body, id, completeFileFolderPath, relativeTarget, true,
            overwriteRelativeTarget, baseFileInfo.FileName, baseFileInfo.FolderId, baseFileInfo.UserId, baseFileInfo.MeldaRixSubDomain, baseFileInfo.ZoneId, _domainConfig.WopiServerUrl, logId);
        }

        if (wopiResponse.StatusCode == HttpStatusCode.BadRequest)
        {
          return HttpContext.BadRequest();
        }

        // A conflict returns the service message as the body, and adds X-WOPI-Lock only when an
        // existing lock id is known.
        if (wopiResponse.StatusCode == HttpStatusCode.Conflict)
        {
          if (!string.IsNullOrWhiteSpace(wopiResponse.ExistingLockId))
          {
            Response.Headers.Append("X-WOPI-Lock", wopiResponse.ExistingLockId);
          }

          return HttpContext.Conflict(wopiResponse.ExceptionMessage);
        }

        // A 200 with no file details, or any status not handled above, is reported as 500.
        if (wopiResponse.StatusCode == HttpStatusCode.OK)
        {
          var responseItem = wopiResponse.FileDetails;
          if (responseItem == null)
          {
            _logger.LogError($"PUT_RELATIVE response null. StreamId: {id}, logId: {logId}");
            return HttpContext.InternalServerError();
          }

          return HttpContext.OkJson(responseItem);
        }

        return HttpContext.InternalServerError();

      case "GET_SHARE_URL":
        var urlType = Request.Headers["X-WOPI-UrlType"].FirstOrDefault() ?? string.Empty;

        // Only a "readonly" URL type, compared without regard to case, is served. Other types,
        // including a missing header, get 501.
        if (!urlType.Equals("readonly", StringComparison.OrdinalIgnoreCase))
        {
          _logger.LogDebug($"GetShareUrl. Sending 501. streamId: {id}, logId: {logId}");
          return HttpContext.NotImplemented();
        }

        // A dedicated ApiHelper is created here with the request's correlation id, instead of
        // using the file service's helper.
        var apiHelper = new ApiHelper(_domainConfig);
        apiHelper.CorrelationId = baseFileInfo.MeldaRixCorrelationId;
        wopiResponse = await apiHelper.GetShareUrlAsync(id, completeFileFolderPath, baseFileInfo.UserId, baseFileInfo.ZoneId, logId);

        if (wopiResponse == null)
        {
          _logger.LogError($"wopiResponse is null. Sending back 500 for id - {id}, logId: {logId}");
          return HttpContext.InternalServerError();
        }

        switch (wopiResponse.StatusCode)
        {
          case HttpStatusCode.NotFound:
            _logger.LogError($"Sending back 404 for id - {id}, logId: {logId}");
            return HttpContext.NotFound();

          // A backend 400 is reported to the client as 500, not passed through.
          case HttpStatusCode.InternalServerError:
          case HttpStatusCode.BadRequest:
            _logger.LogError($"Sending back 500 for id - {id}, logId: {logId}");
            return HttpContext.InternalServerError();

          // Every other status, including success, returns the share details as JSON. When there
          // are no share details, the result is 500.
          default:
            var shareInfo = wopiResponse.ShareDetails;
            if (shareInfo == null)
            {
              _logger.LogError($"GetShareUrl ShareInfo is null. Sending back 500 for streamId - {id}, logId: {logId}");
              return HttpContext.InternalServerError();
            }

            _logger.LogDebug($"GetShareUrl successful. Returning value to OfficeOnline. streamId: {id}, logId: {logId}");
            return HttpContext.OkJson(shareInfo);
        }

      // DELETE maps 404, 500 and 409 as the other operations do. Any other status is reported as
      // success.
      case "DELETE":
        wopiResponse = await _fileService.DeleteFile(id, completeFileFolderPath, baseFileInfo.UserId, baseFileInfo.ZoneId, currentTime);
        if (wopiResponse.StatusCode.Equals(HttpStatusCode.NotFound))
        {
          _logger.LogError($"Sending back 404 for streamId - {id}, logId: {logId}");
          return HttpContext.NotFound();
        }

        if (wopiResponse.StatusCode.Equals(HttpStatusCode.InternalServerError))
        {
          return HttpContext.InternalServerError();
        }

        if (wopiResponse.StatusCode.Equals(HttpStatusCode.Conflict))
        {
          Response.Headers.Add("X-WOPI-Lock", wopiResponse.ExistingLockId);
          Response.Headers.Add("X-WOPI-LockFailureReason",
            "There is a LockMismatch. This item is locked with a different LockId.");
          _logger.LogDebug($"Existing LockId {wopiResponse.ExistingLockId} sent in response with 409");
          if (!string.IsNullOrEmpty(wopiResponse.LockedByOtherInterface))
          {
            Response.Headers.Append("X-WOPI-LockedByOtherInterface", wopiResponse.LockedByOtherInterface);
          }
          return HttpContext.Conflict();
        }

        _logger.LogDebug($"DELETE successfull. streamId: {id}");
        return Results.Ok();

      // Reached only if context.Operation differs from all five names above.
      default:
        _logger.LogError($"Operation - {context.Operation} doesn't match to any known value in " +
                         $"PerformSecondaryOperation() for streamId: {id}, logId: {logId}");
        return HttpContext.InternalServerError();
    }
  }
}
