/*
 * Authenticates each Web API request before its action runs and hands the targeted controller the
 * request data carried in the access token. OnActionExecutingAsync builds a per-request state,
 * stores it in the request properties, and rejects the request by setting actionContext.Response:
 * 401 for an empty, invalid or expired token, and 500 when an Office Online request fails
 * proof-key validation. For FilesController, ContainersController and EcosystemController, it then
 * deserializes the decrypted token payload and assigns it to the controller; a partial token is
 * first exchanged for a full one. OnActionExecutedAsync logs the outcome and the elapsed time,
 * using the stored state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Storage.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Context;
using MeldaRix.Storage.Wopi.Controllers;
using MeldaRix.Storage.Wopi.Extensions;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Operations;
using MeldaRix.Storage.Wopi.Security;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Libraries.Common;

namespace MeldaRix.Storage.Wopi
{
    /// <summary>
    /// This class serves as the common code base for incoming requests. Based on the controller type, it defaults to desired controller type.
    /// </summary>
    public class WopiActionFilter : ActionFilterAttribute
    {
        /// <summary>
        /// Shared with the state factory and also used directly in GetBaseInfo to fetch a full
        /// access token.
        /// </summary>
        private readonly IUtils _utils;
        private readonly IWopiActionStateFactory _wopiActionStateFactory;
        /// <summary>
        /// Consulted only for Office Online requests.
        /// </summary>
        private readonly IProofKeyValidator _proofKeyValidator;
        private readonly IWopiLogger<WopiActionFilter> _log;

        /// <summary>
        /// Initializes a new instance of this <see cref="WopiActionFilter"/> class.
        /// </summary>
        public WopiActionFilter() : this(Logger.GetWopiLogger<WopiActionFilter>())
        {
        }

        /// <summary>
        /// Initializes a new instance of this <see cref="WopiActionFilter"/> class.
        /// </summary>
        public WopiActionFilter(IWopiLogger<WopiActionFilter> log)
        {
            // Dependencies are created here rather than injected, so this one config instance
            // drives the utils, the state factory and the proof-key validator.
            var wopiConfig = new WopiConfig();
            _utils = new Utils(wopiConfig.ToDomainConfig());
            _wopiActionStateFactory = new WopiActionStateFactory(_utils);
            _proofKeyValidator = new ProofKeyValidator(new WopiDiscoveryService(), new OfficeOnlineSignatureVerifier(),
                new Clock(), wopiConfig, Logger.GetWopiLogger<ProofKeyValidator>());
            // A null logger throws ArgumentNullException; the parameterless constructor always
            // passes one from Logger.GetWopiLogger.
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <inheritdoc/>
        public override async Task OnActionExecutingAsync(HttpActionContext actionContext,
            CancellationToken cancellationToken)
        {
            var state = _wopiActionStateFactory.GetState(actionContext);
            // The state is stored before any check, so even rejected requests carry it;
            // OnActionExecutedAsync and the exception filter look it up through
            // GetWopiActionState.
            actionContext.Request.Properties["ActionState"] = state;

            // A blank or whitespace-only token is rejected with 401 before any decryption is
            // attempted.
            if (string.IsNullOrWhiteSpace(state.AccessToken))
            {
                _log.LogError(state.ToRichLogState(actionContext), "Null or empty access token");
                SetResponsePropertiesForInvalidAccessToken(actionContext, state);
                return;
            }

            string decryptedData;
            // Validation is tied to the requested resource id. On success, it yields the decrypted
            // payload that every later step reads.
            if (!ValidateAccessToken.IsValidAccessToken(new WopiConfig().ToDomainConfig(), state.Id, state.AccessToken, out decryptedData))
            {
                _log.LogError(state.ToRichLogState(actionContext), "Access token is not valid");
                SetResponsePropertiesForInvalidAccessToken(actionContext, state);
                return;
            }
            state.DecryptedData = decryptedData;
            // The correlation id comes from the decrypted payload, so it can only be set after the
            // token has validated.
            state.MeldaRixCorrelationId = _wopiActionStateFactory.RetrieveMeldaRixCorrelationId(state.DecryptedData);

            // Proof keys are checked only for Office Online requests; other callers are
            // authenticated by the access token alone.
            if (state.IsOfficeOnlineRequest)
            {
                var proofKeysMatch = _proofKeyValidator.Validate(actionContext.Request, state);
                if (!proofKeysMatch)
                {
                    _log.LogError(state.ToRichLogState(actionContext), "ProofKeyAuthentication failed");
                    // A proof-key mismatch is answered with 500, unlike the 401 used for token
                    // problems.
                    SetResponsePropertiesForProofKeyValidationFailure(actionContext, state);
                    return;
                }
            }

            // Dispatch uses the controller's simple type name. Controllers not listed receive no
            // base info and pass with only the checks above.
            var actionControllerTypeName = actionContext.ControllerContext.Controller.GetType().Name;
            switch (actionControllerTypeName)
            {
                case nameof(FilesController):
                    var filesController = (FilesController)actionContext.ControllerContext.Controller;
                    filesController.logId = state.LogId;
                    // On failure, this has already set a 401 response and returns default, so the
                    // controller fields below stay unset.
                    var baseFileInfo = await GetValidOrDefaultBaseInfo<BaseFileInfo>(actionContext, state);
                    // The payload's request time is checked against the token TTL; an expired
                    // payload also gets a 401 and leaves the controller unpopulated.
                    if (baseFileInfo != default(BaseFileInfo) &&
                        IsValidDateTime(actionContext, state, baseFileInfo.DateTimeRequestMade))
                    {
                        state.ActionInfo = baseFileInfo.ToLogState();
                        filesController.baseFileInfo = baseFileInfo;
                        var fileExtension = Utils.GetFileExtension(baseFileInfo.FileName);
                        // If the file name yields no extension, CompleteWopiAppUrl is left unset.
                        if (!string.IsNullOrWhiteSpace(fileExtension))
                        {
                            var appName = Utils.GetAppName(fileExtension);
                            filesController.CompleteWopiAppUrl = Utils.GetCompleteWopiAppUrl(WopiConfigProvider.WopiAppUrl(), appName, fileExtension);
                        }
                    }
                    break;
                case nameof(ContainersController):
                    var containersController = (ContainersController) actionContext.ControllerContext.Controller;
                    // HttpContext.Current is read here, before the await on the following lines.
                    containersController.httpContext = HttpContext.Current;
                    containersController.logId = state.LogId;
                    var baseContainerInfo = await GetValidOrDefaultBaseInfo<BaseContainerInfo>(actionContext, state);
                    if (baseContainerInfo != default(BaseContainerInfo) &&
                        IsValidDateTime(actionContext, state, baseContainerInfo.DateTimeRequestMade))
                    {
                        state.ActionInfo = baseContainerInfo.ToLogState();
                        containersController.baseContainerInfo = baseContainerInfo;
                    }
                    break;
                case nameof(EcosystemController):
                    var ecosystemController = (EcosystemController)actionContext.ControllerContext.Controller;
                    ecosystemController.logId = state.LogId;
                    var baseEcoSystemInfo =
                        await GetValidOrDefaultBaseInfo<BaseEcoSystemInfo>(actionContext, state);
                    if (baseEcoSystemInfo != default(BaseEcoSystemInfo) &&
                        IsValidDateTime(actionContext, state, baseEcoSystemInfo.DateTimeRequestMade))
                    {
                        state.ActionInfo = baseEcoSystemInfo.ToLogState();
                        ecosystemController.baseEcoSystemInfo = baseEcoSystemInfo;
                    }
                    break;
            }

            // This is logged for every request that passed the token and proof-key checks,
            // including ones where a base-info failure already set a 401 response.
            _log.LogInformation(state.ToRichLogState(actionContext), "Request started");
        }

        public override Task OnActionExecutedAsync(HttpActionExecutedContext actionExecutedContext, CancellationToken cancellationToken)
        {
            // Response is null-checked because it may be absent when the action threw; the
            // exception itself is logged only as a flag.
            LogRequestCompletion(actionExecutedContext.ActionContext, actionExecutedContext.Request.GetWopiActionState(), actionExecutedContext.Response?.StatusCode, actionExecutedContext.Response?.ReasonPhrase, actionExecutedContext.Exception);

            return base.OnActionExecutedAsync(actionExecutedContext, cancellationToken);
        }

        /// <summary>
        /// Partial tokens lack the full payload. Their decrypted data is read as BaseContainerInfo
        /// whatever T is, and its zone, server URL, owner and correlation id are used to request a
        /// full token from the MeldaRix server; that token is then validated and deserialized as T.
        /// Non-partial tokens are deserialized as T directly. Returns default(T) when the partial
        /// payload has expired or the fetched token does not validate.
        /// </summary>
        private async Task<T> GetBaseInfo<T>(HttpActionContext actionContext, WopiActionState state)
        {
            if (state.IsPartialAccessToken)
            {
                var decryptedInfoInBaseContainerInfoFormat = SafeJsonConverter.Deserialize<Models.BaseInfo.BaseContainerInfo>(state.DecryptedData);
                // If the partial payload has expired, IsValidDateTime has already set the 401
                // response and no token is fetched.
                if (IsValidDateTime(actionContext, state, decryptedInfoInBaseContainerInfoFormat.DateTimeRequestMade))
                {
                    var accessTokenFromMeldaRixServer = await _utils.GetNewAccessTokenFromMeldaRixAsync(
                        state.Id,
                        decryptedInfoInBaseContainerInfoFormat.ZoneId,
                        decryptedInfoInBaseContainerInfoFormat.MeldaRixUrl,
                        decryptedInfoInBaseContainerInfoFormat.OwnerId,
                        state.LogId,
                        decryptedInfoInBaseContainerInfoFormat.MeldaRixCorrelationId);
                    // The returned token is URL-decoded before being validated against the same
                    // resource id.
                    accessTokenFromMeldaRixServer = HttpUtility.UrlDecode(accessTokenFromMeldaRixServer);
                    string decryptedData;
                    if (ValidateAccessToken.IsValidAccessToken(new WopiConfig().ToDomainConfig(), state.Id,
                        accessTokenFromMeldaRixServer, out decryptedData))
                    {
                        return SafeJsonConverter.Deserialize<T>(decryptedData);
                    }
                }

                return default(T);
            }
            else
            {
                return SafeJsonConverter.Deserialize<T>(state.DecryptedData);
            }
        }

        private async Task<T> GetValidOrDefaultBaseInfo<T>(HttpActionContext actionContext,
            WopiActionState state)
        {
            var baseInfo = await GetBaseInfo<T>(actionContext, state);
            // EqualityComparer<T>.Default covers both reference types, where default is null, and
            // value types.
            if (EqualityComparer<T>.Default.Equals(baseInfo, default(T)))
            {
                _log.LogError(state.ToRichLogState(actionContext, new Dictionary<string, object>
                {
                    { "BaseInfoType", typeof(T).Name }
                }), "baseInfo is null");
                // The default value is still returned, so each caller must check it again before
                // using it.
                SetResponsePropertiesForInvalidAccessToken(actionContext, state);
            }

            return baseInfo;
        }

        private bool IsValidDateTime(HttpActionContext actionContext, WopiActionState state, DateTime dateRequestMade)
        {
            // Office Online requests skip the expiry check unless EnforceDateTimeForOOS is set.
            if (state.IsOfficeOnlineRequest && !WopiConfigProvider.EnforceDateTimeForOOS)
            {
                return true;
            }

            // This value is captured only for the log entry; the comparison below reads UtcNow
            // again.
            var dateTime = DateTime.UtcNow;
            // A token is expired once its request time plus the TTL is strictly earlier than now.
            // With a 60-minute TTL and a request time of 10:00 UTC, a check at 11:00 passes and
            // one at 11:01 fails. Request times are compared with UtcNow, so they are treated as
            // UTC.
            if ((dateRequestMade.AddMinutes(WopiConfigProvider.AccessTokenTTLInMinutes)) < DateTime.UtcNow)
            {
                _log.LogError(state.ToRichLogState(actionContext, new Dictionary<string, object>
                {
                    { "RequestTime", dateRequestMade.ToString() },
                    { "CurrentTime", dateTime.ToString() }
                }), "Access token EXPIRED");
                SetResponsePropertiesForInvalidAccessToken(actionContext, state);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Setting actionContext.Response stops the action from running. Completion is logged here
        /// because a request short-circuited this way does not reach OnActionExecutedAsync.
        /// </summary>
        private void SetResponsePropertiesForInvalidAccessToken(HttpActionContext actionContext, WopiActionState actionState)
        {
            actionContext.Response = actionContext.Request.CreateResponse();
            actionContext.Response.StatusCode = HttpStatusCode.Unauthorized;
            actionContext.Response.ReasonPhrase = "Invalid Access Token";

            LogRequestCompletion(actionContext, actionState, actionContext.Response.StatusCode, actionContext.Response.ReasonPhrase);
        }

        /// <summary>
        /// Uses the same short-circuit and logging as the 401 path, but with status 500 and its own
        /// reason phrase.
        /// </summary>
        private void SetResponsePropertiesForProofKeyValidationFailure(HttpActionContext actionContext, WopiActionState actionState)
        {
            actionContext.Response = actionContext.Request.CreateResponse();
            actionContext.Response.StatusCode = HttpStatusCode.InternalServerError;
            actionContext.Response.ReasonPhrase = "Proof Key Validation failure";

            LogRequestCompletion(actionContext, actionState, actionContext.Response.StatusCode, actionContext.Response.ReasonPhrase);
        }

        private void LogRequestCompletion(HttpActionContext actionContext, WopiActionState actionState, HttpStatusCode? statusCode, string reasonPhrase, Exception exception = null)
        {
            // RequestStartTime is treated as UTC by giving it a zero offset, and the cast
            // truncates fractions: a start of 12:00:00.000 and a current time of 12:00:01.2507
            // give 1250. With no state, the time is null.
            var timeTakenMs = actionState == null ? null : (long?)DateTimeOffset.UtcNow.Subtract(new DateTimeOffset(actionState.RequestStartTime, TimeSpan.Zero)).TotalMilliseconds;
            // When there is no state, an empty dictionary is logged in place of the status, reason
            // and timing fields.
            _log.LogInformation(actionState?.ToRichLogState(actionContext, new Dictionary<string, object>
            {
                { "StatusCode", statusCode.HasValue ? statusCode.Value.ToString() : null },
                { "ReasonPhrase", reasonPhrase },
                { "HasException", exception != null },
                { "TimeTakenMs", timeTakenMs },
            }) ?? new Dictionary<string, object>(), "Request completed");
        }
    }
}
