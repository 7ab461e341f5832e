/*
 * Authenticates and prepares every WOPI controller action before it runs, then logs its
 * completion. OnActionExecuting builds a WopiActionState and caches it in HttpContext.Items. It
 * then checks and decrypts the access token and runs proof-key validation for Office Online
 * requests. Next, depending on the controller, it deserializes the token plaintext into file,
 * container or ecosystem info, checks its age, and stores it in Items for the controller. Any
 * failure sets a short-circuiting status result. The failure helpers set the response status and
 * reason and log completion themselves, because ActionFilterAttribute skips OnActionExecuted once
 * a result is set.
 */
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Operations;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Wopi.Security;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.Libraries.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Web;

namespace MeldaRix.StorageCenter.Wopi;

[ExcludeFromCodeCoverage]
public class WopiActionFilter: ActionFilterAttribute
{
    private readonly MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration.IConfig _domainConfig;
    private readonly MeldaRix.Storage.Wopi.Server.BusinessLogic.IUtils _utils;
    private readonly IWopiActionStateFactory _wopiActionStateFactory;
    private readonly IProofKeyValidator _proofKeyValidator;
    private readonly MeldaRix.StorageCenter.Common.Configuration.WopiServerOptions _wopiOptions;
    private readonly ILogger<WopiActionFilter> _logger;

    /// <summary>
    /// Builds its helpers for each filter instance from the WOPI config. The WopiServerOptions
    /// value is captured here, so the TTL and enforcement settings are those current when the
    /// filter was created. A null logger throws ArgumentNullException.
    /// </summary>
    public WopiActionFilter(MeldaRix.StorageCenter.Wopi.Configuration.IWopiConfig config, 
                            IWopiDiscoveryService wopiDiscoveryService,
                            IOptionsSnapshot<MeldaRix.StorageCenter.Common.Configuration.WopiServerOptions> wopiOptions,
                            ILogger<WopiActionFilter> logger)
    {
        _domainConfig = config.ToDomainConfig();
        _utils = new MeldaRix.Storage.Wopi.Server.BusinessLogic.Utils(_domainConfig);
        _wopiActionStateFactory = new WopiActionStateFactory(_utils);
        _proofKeyValidator = new ProofKeyValidator(wopiDiscoveryService, new OfficeOnlineSignatureVerifier(), new Clock(), config, new LoggerFactory().CreateLogger<ProofKeyValidator>());
        _wopiOptions = wopiOptions.Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public override void OnActionExecuting(ActionExecutingContext actionContext)
    {
            var httpContext = actionContext.HttpContext;
            var actionDescriptor = actionContext.ActionDescriptor as ControllerActionDescriptor;

            // ⚠️ CRITICAL LOGIC: Get state, validate, and cache. We must do this first.
            var state = _wopiActionStateFactory.GetState(actionContext);
            // Stored before any check, so the state is present in Items even for requests rejected
            // below.
            actionContext.HttpContext.Items["ActionState"] = state; // Cache the state!

            // ----------------------------------------------------
            // AUTH: Access Token and Time Check
            // ----------------------------------------------------
            if (string.IsNullOrWhiteSpace(state.AccessToken))
            {
                _logger.LogError(state.ToRichLogState(httpContext, actionDescriptor), "Null or empty access token");
                SetResponsePropertiesForInvalidAccessToken(httpContext, actionDescriptor, state);
                actionContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                return;
            }
            string decryptedData;
            // On success, decryptedData holds the token's plaintext for state.Id. This plaintext
            // is the later source of the correlation id and of the file, container or ecosystem
            // info.
            if (!ValidateAccessToken.IsValidAccessToken(_domainConfig, state.Id, state.AccessToken, out decryptedData))
            {
                _logger.LogError(state.ToRichLogState(httpContext, actionDescriptor), "Access token is not valid");
                SetResponsePropertiesForInvalidAccessToken(httpContext, actionDescriptor, state);
                actionContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                return;
            }

            state.DecryptedData = decryptedData;
            // The correlation id comes from the decrypted token, so it can only be set after
            // validation succeeds.
            state.MeldaRixCorrelationId = _wopiActionStateFactory.RetrieveMeldaRixCorrelationId(state.DecryptedData);

            if (state.IsOfficeOnlineRequest)
            {
                // This is ProofKey authentication implemented as an exception to the access token model.
                // This will use the proof keys that are returned by the discovery API in order to decrypt and verify the contents of the headers
                // For Office Online and only office online requests
                if (!_proofKeyValidator.Validate(httpContext.Request, state))
                {
                    _logger.LogError(state.ToRichLogState(httpContext, actionDescriptor), "ProofKeyAuthentication failed");
                    SetResponsePropertiesForProofKeyValidationFailure(httpContext, actionDescriptor, state);
                    // A proof-key failure answers 500, not 401, matching the status that
                    // SetResponsePropertiesForProofKeyValidationFailure puts on the response.
                    actionContext.Result = new StatusCodeResult(StatusCodes.Status500InternalServerError);
                    return;
                }
            }

            // LogId reaches Items only for requests that passed the token and proof-key checks.
            httpContext.Items["LogId"] = state.LogId;

            // Dispatch is by the controller's class name. Any other controller gets no base info
            // and no age check beyond the token checks above.
            switch (actionContext.Controller.GetType().Name)
            {
                case "FilesController":
                    // OnActionExecuting is synchronous, so the async lookup is waited on here. For
                    // a partial token, the wait includes fetching a fresh token.
                    var baseFileInfo = GetValidOrDefaultBaseInfo<Storage.Wopi.Models.BaseInfo.BaseFileInfo>(httpContext, actionDescriptor, state).GetAwaiter().GetResult();
                    // A null info has already been logged, and its response set, by
                    // GetValidOrDefaultBaseInfo. IsValidDateTime does the same on expiry, so only
                    // the action result is set here.
                    if (baseFileInfo == null || !IsValidDateTime(httpContext, actionDescriptor, state, baseFileInfo.DateTimeRequestMade))
                    {
                        actionContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                        break;                    
                    }

                    state.ActionInfo = baseFileInfo.ToLogState();
                    httpContext.Items["BaseFileInfo"] = baseFileInfo;
                    // file extension
                    string fileExtension = Utils.GetFileExtension(baseFileInfo.FileName);
                    // Without a file extension, CompleteWopiAppUrl is left unset, while
                    // BaseFileInfo is still stored.
                    if (string.IsNullOrWhiteSpace(fileExtension))
                    {
                        break;
                    }
                    // app name
                    string appName = Utils.GetAppName(fileExtension);
                    // update render UrlTemplate
                    httpContext.Items["CompleteWopiAppUrl"] = Utils.GetCompleteWopiAppUrl(_domainConfig.OwaServerUrl, appName, fileExtension);
                   
                    break;

                case "ContainersController":
                    // Same flow as the file case, but with container info and no app URL.
                    var baseContainerInfo = GetValidOrDefaultBaseInfo<Storage.Wopi.Models.BaseInfo.BaseContainerInfo>(httpContext, actionDescriptor, state).GetAwaiter().GetResult();
                    // CRITICAL: Perform the Validation IMMEDIATELY.
                    if (baseContainerInfo == null || !IsValidDateTime(httpContext, actionDescriptor, state, baseContainerInfo.DateTimeRequestMade))
                    {
                        actionContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                        break;
                    }

                    state.ActionInfo = baseContainerInfo.ToLogState();
                    // process is moved to Context.Item so we do not need to call decrypt method in the controller anymore
                    httpContext.Items["BaseContainerInfo"] = baseContainerInfo;
                    break;
                case "EcosystemController":
                    // Same checks as the other cases, written with the success path first.
                    var baseEcoSystemInfo = GetValidOrDefaultBaseInfo<Storage.Wopi.Models.BaseInfo.BaseEcoSystemInfo>(httpContext, actionDescriptor, state).GetAwaiter().GetResult();

                    // Check if the info is valid AND if the access token hasn't expired.
                    if (baseEcoSystemInfo != null && IsValidDateTime(httpContext, actionDescriptor, state, baseEcoSystemInfo.DateTimeRequestMade))
                    {
                        state.ActionInfo = baseEcoSystemInfo.ToLogState();
                        // Cache the Ecosystem info in the HttpContext for the controller to use.
                        httpContext.Items["BaseEcoSystemInfo"] = baseEcoSystemInfo;
                    }
                    else
                    {
                        actionContext.Result = new StatusCodeResult(StatusCodes.Status401Unauthorized);
                    }
                    break;
            }   
            // Logged for every request that got past the token checks, including those just given
            // a 401 result in the switch.
            _logger.LogInformation(state.ToRichLogState(httpContext, actionDescriptor), "Request started");
        }


    /// <summary>
    /// Runs only when OnActionExecuting set no result. Logs the final status, the reason phrase and
    /// any exception thrown by the action.
    /// </summary>
    public override void OnActionExecuted(ActionExecutedContext actionExecutedContext)
    {
        var httpContext = actionExecutedContext.HttpContext;
        var response = httpContext.Response;
        var statusCode = response.StatusCode;

        // ReasonPhrase is whatever was set on the response feature and may be null when nothing
        // set it.
        var reasonPhrase = response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase;

        LogRequestCompletion(
                httpContext,
                actionExecutedContext.ActionDescriptor as ControllerActionDescriptor,
                httpContext.GetWopiActionState(),
                statusCode,
                reasonPhrase,
        actionExecutedContext.Exception);

        base.OnActionExecuted(actionExecutedContext);
    }

    /// <summary>
    /// For a full token, deserializes T straight from the decrypted data. For a partial token, it
    /// reads the plaintext as container info and checks its age. It then asks for a fresh token for
    /// state.Id, URL-decodes and validates that token, and deserializes T from its plaintext.
    /// Returns default if the partial token is expired or the fresh token fails validation.
    /// </summary>
    private async Task<T> GetBaseInfo<T>(HttpContext httpContext,
                                         ControllerActionDescriptor actionDescriptor,
                                         WopiActionState state)
    {
        // If operation requires us to fetch a new file about, we do it here
        if (state.IsPartialAccessToken)
        {
            // Making the assumption that the only data that can be encrypted in a partial access token is the complete fileId as string
            // We need to put that into some string and then deserialize that into the complete file ID
            var baseContainerInfo = SafeJsonConverter.Deserialize<Storage.Wopi.Models.BaseInfo.BaseContainerInfo>(state.DecryptedData)!;
            // On expiry, IsValidDateTime has already logged the failure and set a 401 response.
            if (IsValidDateTime(httpContext, actionDescriptor, state, baseContainerInfo.DateTimeRequestMade))
            {
                var accessTokenUsingRPC = await _utils.GetNewAccessTokenFromMeldaRixAsync(state.Id, baseContainerInfo.ZoneId, baseContainerInfo.MeldaRixUrl, baseContainerInfo.OwnerId, state.LogId, baseContainerInfo.MeldaRixCorrelationId);
                // The returned token is URL-decoded before it is validated against the same
                // state.Id.
                var decodedToken = HttpUtility.UrlDecode(accessTokenUsingRPC);
                string decryptedCompleteFileId;
                if (!ValidateAccessToken.IsValidAccessToken(_domainConfig, state.Id, decodedToken, out decryptedCompleteFileId))
                {
                    return default;
                }

                return SafeJsonConverter.Deserialize<T>(decryptedCompleteFileId)!;
            }
            else
            {
                return default;
            }
        }
        else
        {
            return SafeJsonConverter.Deserialize<T>(state.DecryptedData)!;
        }
    }
    /// <summary>
    /// Wraps GetBaseInfo so that a default result is logged with the requested type's name and the
    /// 401 response properties are set. The caller still has to set the action result.
    /// </summary>
    private async Task<T> GetValidOrDefaultBaseInfo<T>(HttpContext httpContext, 
                                       ControllerActionDescriptor actionDescriptor,
                                        WopiActionState state)
    {
        // This method encapsulates the logic previously repeated in all attributes

        var baseInfo = await GetBaseInfo<T>(httpContext, actionDescriptor, state);

        // For the reference types used here, default is null, which is what GetBaseInfo returns on
        // any failure.
        if (EqualityComparer<T>.Default.Equals(baseInfo, default))
        {
            _logger.LogError(
                    state.ToRichLogState(
                        httpContext,
                        actionDescriptor,
                        new Dictionary<string, object>
                        {
                            ["BaseInfoType"] = typeof(T).Name // e.g., "BaseFileInfo"
                        }),
                    "baseInfo is null");
            SetResponsePropertiesForInvalidAccessToken(httpContext, actionDescriptor, state);
        }

        return baseInfo;
    }

    /// <summary>
    /// Passes while the request time plus AccessTokenTTLInMinutes has not yet passed UTC now. For
    /// example, with a TTL of 60, a token made at 10:00 UTC passes until 11:00 and fails after.
    /// Office Online requests skip the check unless EnforceDateTimeForOOS is set.
    /// </summary>
    private bool IsValidDateTime(HttpContext httpContext, ControllerActionDescriptor actionDescriptor, WopiActionState state, DateTime dateRequestMade)
    {
        if (state.IsOfficeOnlineRequest && !_wopiOptions.EnforceDateTimeForOOS)
        {
            return true;
        }

        var currentTime = DateTime.UtcNow;
        // dateRequestMade is compared against UTC now, so it must be a UTC time for the TTL to
        // hold.
        if (dateRequestMade.AddMinutes(_wopiOptions.AccessTokenTTLInMinutes) < DateTime.UtcNow)
        {
            _logger.LogError(
                    state.ToRichLogState(
                        httpContext,
                        actionDescriptor,
                        new Dictionary<string, object>
                        {
                            ["RequestTime"] = dateRequestMade.ToString(),
                            ["CurrentTime"] = currentTime.ToString()
                        }),
                    "Access token EXPIRED");
            SetResponsePropertiesForInvalidAccessToken(httpContext, actionDescriptor, state);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets 401 with reason "Invalid Access Token" and logs completion directly, because a
    /// short-circuited action never reaches OnActionExecuted.
    /// </summary>
    private void SetResponsePropertiesForInvalidAccessToken(
            HttpContext httpContext,
            ControllerActionDescriptor actionDescriptor,
            WopiActionState actionState)
    {
        var response = httpContext.Response;
        const int statusCode = StatusCodes.Status401Unauthorized;
        const string reasonPhrase = "Invalid Access Token";

        response.StatusCode = statusCode;
        response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = reasonPhrase;

        LogRequestCompletion(
                httpContext,
                actionDescriptor,
                actionState,
                statusCode,
                reasonPhrase);
    }

    /// <summary>
    /// Same pattern as the access-token failure, but with 500 and a proof-key reason.
    /// </summary>
    private void SetResponsePropertiesForProofKeyValidationFailure(
            HttpContext httpContext,
            ControllerActionDescriptor actionDescriptor,
            WopiActionState actionState)
    {
        var response = httpContext.Response;
        const int statusCode = StatusCodes.Status500InternalServerError;
        const string reasonPhrase = "Proof Key Validation failure";

        response.StatusCode = statusCode;
        response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = reasonPhrase;

        LogRequestCompletion(
                httpContext,
                actionDescriptor,
                actionState,
                statusCode,
                reasonPhrase);
    }

    private void LogRequestCompletion(
        HttpContext context,
        ControllerActionDescriptor? actionDescriptor,
        WopiActionState actionState,
        int? statusCode,
        string? reasonPhrase,
        Exception? exception = null)
    {
        // Treats RequestStartTime as UTC. For example, a start of 10:00:00.000 and a current time
        // of 10:00:01.250 give 1250. With no state, the elapsed time is null.
        long? totalMilliseconds = actionState == null ? null : (long)(DateTimeOffset.UtcNow - new DateTimeOffset(actionState.RequestStartTime, TimeSpan.Zero)).TotalMilliseconds;

        // With no state, an empty dictionary is logged in place of the rich log state.
        _logger.LogInformation(
                actionState?.ToRichLogState(
                    context,
                    actionDescriptor,
                    new Dictionary<string, object?>
                    {
                        ["StatusCode"] = statusCode?.ToString(),
                        ["ReasonPhrase"] = reasonPhrase,
                        ["HasException"] = exception is not null,
                        ["TimeTakenMs"] = totalMilliseconds,
                    }) ?? new Dictionary<string, object>(),
                "Request completed");
    }
}
