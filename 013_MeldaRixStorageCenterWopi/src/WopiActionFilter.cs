/*
 * Admits or rejects WOPI requests before an ASP.NET Core controller action runs, and logs each
 * request's start and completion. OnActionExecuting builds the request state, checks the access
 * token and the Office Online proof key, decrypts and strictly parses the token, and gates it by
 * the token family declared on the controller. A partial token is exchanged for a new one through
 * the control plane before the family-specific token data is deserialized. The checked data is
 * then placed in HttpContext.Items for the action to read. Every failure goes through Reject,
 * which sets the status, short-circuits the action and logs completion; counters and a histogram
 * record each gate's outcome.
 */
#region

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Operations;
using MeldaRix.StorageCenter.Wopi.Security;

using System;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web; 
#endregion

namespace MeldaRix.StorageCenter.Wopi
{
    /// <summary>
    /// Action filter holding the admission pipeline; its option values are read once at
    /// construction, so option changes take effect only for filter instances created afterwards.
    /// </summary>
    public class WopiActionFilter : ActionFilterAttribute
    {
        private readonly IConfig _domainConfig;
        private readonly IUtils _utils;
        private readonly IWopiActionStateFactory _wopiActionStateFactory;
        private readonly IProofKeyValidator _proofKeyValidator;
        private readonly WopiServerOptions _wopiOptions;
        private readonly ILogger<WopiActionFilter> _logger;
        /// <summary>
        /// Static, so every filter instance reports to one meter and one set of instruments under
        /// the names below.
        /// </summary>
        private static readonly Meter AdmissionMeter = new("MeldaRix.StorageCenter.Wopi");
        private static readonly Counter<long> AdmissionCounter = AdmissionMeter.CreateCounter<long>("wopi_token_admission");
        private static readonly Counter<long> FileBindingCounter = AdmissionMeter.CreateCounter<long>("wopi_file_binding");
        private static readonly Counter<long> PartialBindingCounter = AdmissionMeter.CreateCounter<long>("wopi_partial_binding");
        private static readonly Histogram<double> PartialAgeHistogram = AdmissionMeter.CreateHistogram<double>("wopi_partial_token_age_minutes", "min");

        /// <summary>
        /// Marks whether a check is looking at the token as received or at the token returned by
        /// the partial exchange. Only Initial lets a partial token pass the family gate, and the
        /// phase is also a metric and log tag.
        /// </summary>
        private enum TokenPhase
        {
            Initial,
            Refreshed
        }

        /// <summary>
        /// Builds its collaborators itself from the WOPI config. A failure while deriving the
        /// domain config is logged with a redacted exception description and rethrown, so the
        /// filter is never created half-initialised. A null logger throws before anything else
        /// runs.
        /// </summary>
        public WopiActionFilter(IWopiConfig config, IWopiDiscoveryService wopiDiscoveryService, IOptionsSnapshot<WopiServerOptions> wopiOptions, ILogger<WopiActionFilter> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _logger.LogDebug("WOPI action filter construction started");
            try
            {
                _domainConfig = config.ToDomainConfig();
            }
            catch (Exception ex)
            {
                _logger.LogError("WOPI action filter failed while creating domain configuration: {ExceptionDetails}",
                    LogRedaction.DescribeException(ex));
                throw;
            }
            _utils = new Utils(_domainConfig, null);
            _wopiActionStateFactory = new WopiActionStateFactory(_utils);
            _proofKeyValidator = new ProofKeyValidator(wopiDiscoveryService, new OfficeOnlineSignatureVerifier(), new Clock(),
                config, new LoggerFactory().CreateLogger<ProofKeyValidator>());
            // IOptionsSnapshot.Value is taken once here; later checks use this captured object
            // rather than re-reading options per call.
            _wopiOptions = wopiOptions.Value;
            _logger.LogDebug("WOPI action filter construction completed");
        }

        /// <summary>
        /// Lets code in the same assembly pass every collaborator in ready-made; unlike the public
        /// constructor it does no null checks and no logging.
        /// </summary>
        internal WopiActionFilter(
            IConfig domainConfig,
            IUtils utils,
            IWopiActionStateFactory wopiActionStateFactory,
            IProofKeyValidator proofKeyValidator,
            WopiServerOptions wopiOptions,
            ILogger<WopiActionFilter> logger)
        {
            _domainConfig = domainConfig;
            _utils = utils;
            _wopiActionStateFactory = wopiActionStateFactory;
            _proofKeyValidator = proofKeyValidator;
            _wopiOptions = wopiOptions;
            _logger = logger;
        }

        /// <summary>
        /// Runs the gates in a fixed order: state, token presence, proof key, controller family,
        /// decryption, family gate, partial exchange, family-specific data. Each failing gate calls
        /// Reject and returns at once. Setting a Result here stops the action from running, and for
        /// ActionFilterAttribute it also means OnActionExecuted is not called.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            var httpContext = actionContext.HttpContext;
            var actionDescriptor = actionContext.ActionDescriptor as ControllerActionDescriptor;
            WopiActionState actionState;

            try
            {
                actionState = _wopiActionStateFactory.GetState(actionContext);
                // Stored before any gate runs, so later code in this request can find the state
                // even when the request is rejected.
                httpContext.Items["ActionState"] = actionState;
            }
            catch (Exception ex)
            {
                _logger.LogError("WOPI request state creation failed: {ExceptionType}", ex.GetType().Name);
                // No state exists yet, so completion logging gets null and writes an empty log
                // state.
                Reject(actionContext, null, "State");
                return;
            }

            // A null, empty or whitespace-only token fails with the default 401.
            if (string.IsNullOrWhiteSpace(actionState.AccessToken))
            {
                Reject(actionContext, actionState, "NoToken");
                return;
            }

            // Only Office Online requests carry a proof key to check. Both a false result and a
            // thrown exception give a 500, which Reject pairs with the proof-key reason phrase.
            if (actionState.IsOfficeOnlineRequest)
            {
                try
                {
                    if (!_proofKeyValidator.Validate(httpContext.Request, actionState))
                    {
                        Reject(actionContext, actionState, "ProofKey", (int)HttpStatusCode.InternalServerError);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("WOPI proof validation failed: {ExceptionType}", ex.GetType().Name);
                    Reject(actionContext, actionState, "ProofKey", (int)HttpStatusCode.InternalServerError);
                    return;
                }
            }

            try
            {
                // The token family comes from an attribute on the controller class, not on the
                // action. A missing attribute, or a value cast outside the defined enum members,
                // fails as an unknown controller.
                var tokenFamilyAttribute = actionContext.Controller.GetType().GetCustomAttribute<WopiTokenFamilyAttribute>();
                if (tokenFamilyAttribute is not { Family: var tokenFamily } || !Enum.IsDefined(tokenFamily))
                {
                    Reject(actionContext, actionState, "UnknownController");
                    return;
                }

                // Decryption is tied to the request's resource Id; a failure here is reported as
                // 401 "Decrypt".
                if (!ValidateAccessToken.IsValidAccessToken(_domainConfig, actionState.Id, actionState.AccessToken, out string decryptedData))
                {
                    Reject(actionContext, actionState, "Decrypt");
                    return;
                }

                actionState.DecryptedData = decryptedData;
                // Malformed, over-deep, duplicate-keyed or trailing JSON throws here and is caught
                // below as an "Exception" rejection.
                var tokenData = ParseTokenData(decryptedData);
                actionState.MeldaRixCorrelationId = _wopiActionStateFactory.RetrieveMeldaRixCorrelationId(tokenData);

                // These start as the received token and are replaced only after a successful
                // partial exchange. The family switch below then checks whichever token is
                // current.
                var tokenPhase = TokenPhase.Initial;
                var effectiveAccessToken = actionState.AccessToken;
                if (!CheckTokenFamily(actionContext, actionState, tokenFamily, tokenData, actionState.IsPartialAccessToken, actionState.AccessToken, TokenPhase.Initial))
                     return;

                // A partial token must pass its own age limit, the general TTL window, the stream
                // binding and the control-plane URL policy before it can be exchanged.
                if (actionState.IsPartialAccessToken)
                {
                    var partialInfo = DeserializeToken<BoundContainerInfo>(tokenData);
                    if (partialInfo is null)
                    {
                        Reject(actionContext, actionState, "PartialExchange");
                        return;
                    }
                    if (!IsValidPartialDateTime(partialInfo.DateTimeRequestMade, TokenPhase.Initial))
                    {
                        Reject(actionContext, actionState, "PartialAge");
                        return;
                    }
                    if (!IsValidDateTime(actionState, partialInfo.DateTimeRequestMade))
                    {
                        Reject(actionContext, actionState, "PartialExchange");
                        return;
                    }
                    if (!CheckPartialBinding(actionContext, actionState, partialInfo))
                        return;
                    if (!CheckControlPlaneUrl(actionContext, actionState, partialInfo.MeldaRixUrl, out var partialMeldaRixUrl))
                        return;
                    // The normalized URL is written back before the exchange, because
                    // GetRefreshedTokenData sends its outbound call to partialInfo.MeldaRixUrl.
                    partialInfo.MeldaRixUrl = partialMeldaRixUrl;

                    // Blocks until the exchange completes; an exception from the remote call or
                    // from parsing lands in the outer catch.
                    var (newTokenData, newAccessToken) = GetRefreshedTokenData(actionState, partialInfo).GetAwaiter().GetResult();
                    if (newTokenData is null || newAccessToken is null)
                    {
                        Reject(actionContext, actionState, "PartialExchange");
                        return;
                    }
                    // The new token is gated again in the Refreshed phase, where a Files or
                    // Containers controller no longer accepts a partial kind unless the gate mode
                    // is Off or Monitor.
                    var refreshedIsPartial = _utils.IsPartialAccessToken(newAccessToken);
                    if (!CheckTokenFamily(actionContext, actionState, tokenFamily, newTokenData, refreshedIsPartial, newAccessToken, TokenPhase.Refreshed))
                        return;

                    // If the exchange returned yet another partial token and the family gate let
                    // it through, it still has to deserialize and fall within the partial age
                    // limit.
                    if (refreshedIsPartial && (DeserializeToken<BoundContainerInfo>(newTokenData) is not { } refreshedPartialInfo || !IsValidPartialDateTime(refreshedPartialInfo.DateTimeRequestMade, TokenPhase.Refreshed)))
                    {
                        Reject(actionContext, actionState, "PartialAge");
                        return;
                    }

                    tokenData = newTokenData;
                    effectiveAccessToken = newAccessToken;
                    tokenPhase = TokenPhase.Refreshed;
                }

                // Set only after the token gates pass, so rejected requests never get a LogId
                // item.
                httpContext.Items["LogId"] = actionState.LogId;
                switch (tokenFamily)
                {
                    case WopiTokenFamily.Files:
                        // Deserialization failure and a request time outside the TTL window both
                        // map to the same "FileInfo" rejection.
                        if (DeserializeToken<BaseFileInfo>(tokenData) is not { } baseFileInfo || !IsValidDateTime(actionState, baseFileInfo.DateTimeRequestMade))
                        {
                            Reject(actionContext, actionState, "FileInfo");
                            return;
                        }
                        // The current token is passed only so a fingerprint of it can be logged on
                        // a mismatch.
                        if (!CheckFileBinding(actionContext, actionState, baseFileInfo, effectiveAccessToken, tokenPhase))
                            return;
                        // As in every family branch, the token's control-plane URL is replaced by
                        // its normalized form before the info object is stored.
                        if (!CheckControlPlaneUrl(actionContext, actionState, baseFileInfo.MeldaRixUrl, out var fileMeldaRixUrl))
                            return;
                        baseFileInfo.MeldaRixUrl = fileMeldaRixUrl;
                        actionState.ActionInfo = baseFileInfo.ToLogState();
                        httpContext.Items["BaseFileInfo"] = baseFileInfo;

                        // With no extension, CompleteWopiAppUrl is simply not added to Items; the
                        // request is not rejected.
                        var extension = Utils.GetFileExtension(baseFileInfo.FileName);
                        if (!string.IsNullOrWhiteSpace(extension))
                        {
                            var appName = Utils.GetAppName(extension);
                            httpContext.Items["CompleteWopiAppUrl"] = Utils.GetCompleteWopiAppUrl(_domainConfig.OwaServerUrl, appName, extension);
                        }
                        break;
                    // Container tokens get the URL policy check but no resource binding check.
                    case WopiTokenFamily.Containers:
                        if (DeserializeToken<BaseContainerInfo>(tokenData) is not { } baseContainerInfo || !IsValidDateTime(actionState, baseContainerInfo.DateTimeRequestMade))
                        {
                            Reject(actionContext, actionState, "ContainerInfo");
                            return;
                        }
                        if (!CheckControlPlaneUrl(actionContext, actionState, baseContainerInfo.MeldaRixUrl, out var containerMeldaRixUrl))
                            return;
                        baseContainerInfo.MeldaRixUrl = containerMeldaRixUrl;
                        actionState.ActionInfo = baseContainerInfo.ToLogState();
                        httpContext.Items["BaseContainerInfo"] = baseContainerInfo;
                        break;
                    case WopiTokenFamily.Ecosystem:
                        if (DeserializeToken<BaseEcoSystemInfo>(tokenData) is not { } ecoSystemInfo || !IsValidDateTime(actionState, ecoSystemInfo.DateTimeRequestMade))
                        {
                            Reject(actionContext, actionState, "EcosystemInfo");
                            return;
                        }
                        if (!CheckControlPlaneUrl(actionContext, actionState, ecoSystemInfo.MeldaRixUrl, out var ecosystemMeldaRixUrl))
                            return;
                        ecoSystemInfo.MeldaRixUrl = ecosystemMeldaRixUrl;
                        actionState.ActionInfo = ecoSystemInfo.ToLogState();
                        httpContext.Items["BaseEcoSystemInfo"] = ecoSystemInfo;
                        break;
                    // Catches any defined family that has no branch above.
                    default:
                        Reject(actionContext, actionState, "UnknownController");
                        return;
                }

                // Reached only when every gate passed, so "Request started" marks admitted
                // requests alone.
                _logger.LogInformation(actionState.ToRichLogState(httpContext, actionDescriptor), "Request started");
            }
            catch (Exception ex)
            {
                _logger.LogError("WOPI token admission failed: {ExceptionType}", ex.GetType().Name);
                Reject(actionContext, actionState, "Exception");
            }
        }

        /// <summary>
        /// Runs only for requests the filter admitted, and logs the final status, the reason phrase
        /// and whether the action threw.
        /// </summary>
        public override void OnActionExecuted(ActionExecutedContext actionExecutedContext)
        {
            var response = actionExecutedContext.HttpContext.Response;
            var statusCode = response.StatusCode;
            var reasonPhrase = response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase;

            LogRequestCompletion(
                actionExecutedContext.HttpContext,
                actionExecutedContext.ActionDescriptor as ControllerActionDescriptor,
                actionExecutedContext.HttpContext.GetWopiActionState(),
                statusCode,
                reasonPhrase,
                actionExecutedContext.Exception);

            base.OnActionExecuted(actionExecutedContext);
        }

        /// <summary>
        /// Parses the decrypted token into a JObject under strict rules: nesting deeper than 10
        /// levels throws, a repeated property name throws, and a root that is not an object throws.
        /// The extra Read catches content after the object; for example '{"a":1}{"b":2}' loads the
        /// first object and then throws here.
        /// </summary>
        private static JObject ParseTokenData(string decryptedData)
        {
            using var stringReader = new StringReader(decryptedData);
            using var jsonReader = new JsonTextReader(stringReader) { MaxDepth = 10 };
            var tokenData = JObject.Load(jsonReader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            if (jsonReader.Read())
            {
                throw new JsonReaderException("Additional token data is not allowed.");
            }
            return tokenData;
        }

        /// <summary>
        /// Every token type is deserialized with the shared settings from SafeJsonConverter.
        /// </summary>
        private static T DeserializeToken<T>(JObject tokenData) where T : class
        {
            return tokenData.ToObject<T>(JsonSerializer.Create(SafeJsonConverter.GetDefaultSettings()));
        }

        /// <summary>
        /// Decides whether the token's classified kind fits the controller's family. An undefined
        /// mode rejects as a configuration error, Off accepts without classifying, and Monitor logs
        /// a mismatch but still accepts. Any other defined mode rejects. For example, a refreshed
        /// token classified Partial on a Files controller is not accepted; in Monitor it is counted
        /// as "TokenType" and still returns true.
        /// </summary>
        private bool CheckTokenFamily(
            ActionExecutingContext context,
            WopiActionState state,
            WopiTokenFamily family,
            JObject tokenData,
            bool isPartial,
            string accessToken,
            TokenPhase phase)
        {
            var mode = _wopiOptions.TokenTypeGateMode;
            if (!Enum.IsDefined(mode))
            {
                _logger.LogError("Invalid WOPI token type gate mode: {Mode}", mode);
                Reject(context, state, "TokenTypeConfiguration");
                return false;
            }
            if (mode == TokenTypeGateMode.Off)
            {
                RecordAdmission(family, "Off", mode, phase);
                return true;
            }

            var kind = WopiTokenClassifier.Classify(tokenData, isPartial);
            var accepted = family switch
            {
                WopiTokenFamily.Files => kind == WopiTokenKind.File ||
                                         (phase == TokenPhase.Initial && kind == WopiTokenKind.Partial),
                WopiTokenFamily.Containers => kind == WopiTokenKind.Container ||
                                              (phase == TokenPhase.Initial && kind == WopiTokenKind.Partial),
                WopiTokenFamily.Ecosystem => kind == WopiTokenKind.Ecosystem,
                _ => false
            };

            // The counter records the real outcome even when Monitor later lets the request
            // through.
            RecordAdmission(family, accepted ? "Accepted" : "TokenType", mode, phase);
            if (accepted)
                return true;

            // Only a fingerprint of the token is logged, never the token itself.
            _logger.LogWarning("WOPI token type mismatch: {Reason}, {Family}, {Kind}, {Mode}, {Phase}, {TokenFingerprint}",
                "TokenType", family, kind, mode, phase, LogRedaction.Fingerprint(accessToken));
            if (mode == TokenTypeGateMode.Monitor)
                return true;

            Reject(context, state, "TokenType");
            return false;
        }

        /// <summary>
        /// Adds one to the admission counter for each gate decision, tagged with family, reason,
        /// mode and phase.
        /// </summary>
        private static void RecordAdmission(WopiTokenFamily family, string reason, TokenTypeGateMode mode, TokenPhase phase)
        {
            AdmissionCounter.Add(1, [
                new KeyValuePair<string, object>("family", family.ToString()),
                new KeyValuePair<string, object>("reason", reason),
                new KeyValuePair<string, object>("mode", mode.ToString()),
                new KeyValuePair<string, object>("phase", phase.ToString())]);
        }

        /// <summary>
        /// Compares the request's resource Id with the file token, following the same mode pattern
        /// as the family gate: undefined rejects, Off accepts, and a mismatch is logged and then
        /// either allowed in Monitor or rejected. The binding result's name becomes both the metric
        /// reason and the rejection reason.
        /// </summary>
        private bool CheckFileBinding(
            ActionExecutingContext context,
            WopiActionState state,
            BaseFileInfo fileInfo,
            string accessToken,
            TokenPhase phase)
        {
            var mode = _wopiOptions.FileTokenBindingMode;
            if (!Enum.IsDefined(mode))
            {
                _logger.LogError("Invalid WOPI file token binding mode: {Mode}", mode);
                Reject(context, state, "BindingConfiguration");
                return false;
            }
            if (mode == FileTokenBindingMode.Off)
            {
                RecordFileBinding("Off", mode, phase);
                return true;
            }

            var result = WopiResourceBinding.CheckFile(state.Id, fileInfo);
            RecordFileBinding(result.ToString(), mode, phase);
            if (result == FileBindingResult.Match)
                return true;

            _logger.LogWarning("WOPI file token binding mismatch: {Reason}, {Mode}, {Phase}, {TokenFingerprint}",
                result, mode, phase, LogRedaction.Fingerprint(accessToken));
            if (mode == FileTokenBindingMode.Monitor)
                return true;

            Reject(context, state, result.ToString());
            return false;
        }

        /// <summary>
        /// Counts one file binding decision, tagged with reason, mode and phase.
        /// </summary>
        private static void RecordFileBinding(string reason, FileTokenBindingMode mode, TokenPhase phase)
        {
            FileBindingCounter.Add(1,
                new KeyValuePair<string, object>("reason", reason),
                new KeyValuePair<string, object>("mode", mode.ToString()),
                new KeyValuePair<string, object>("phase", phase.ToString()));
        }

        /// <summary>
        /// Checks that the partial token's StreamId belongs to the request's resource Id. Unlike
        /// the other two gates it has no early exit and always runs the comparison. Its metric has
        /// no phase tag because it runs only on the received token.
        /// </summary>
        private bool CheckPartialBinding(ActionExecutingContext context, WopiActionState state, BoundContainerInfo partialInfo)
        {
            var mode = _wopiOptions.PartialTokenBindingMode;
            if (!Enum.IsDefined(mode))
            {
                _logger.LogError("Invalid WOPI partial token binding mode: {Mode}", mode);
                Reject(context, state, "BindingConfiguration");
                return false;
            }

            var result = WopiResourceBinding.CheckPartial(state.Id, partialInfo.StreamId);
            PartialBindingCounter.Add(1,
                new KeyValuePair<string, object>("reason", result.ToString()),
                new KeyValuePair<string, object>("mode", mode.ToString()));
            if (result == PartialBindingResult.Match)
                return true;

            _logger.LogWarning("WOPI partial token binding mismatch: {Reason}, {Mode}, {TokenFingerprint}",
                result, mode, LogRedaction.Fingerprint(state.AccessToken));
            if (mode == PartialTokenBindingMode.Monitor)
                return true;

            Reject(context, state, result.ToString());
            return false;
        }

        /// <summary>
        /// Rejects a control-plane URL outside the configured trusted domains. On success, callers
        /// must use the normalized output instead of the raw value.
        /// </summary>
        private bool CheckControlPlaneUrl(ActionExecutingContext context, WopiActionState state, string url, out string normalized)
        {
            if (!WopiOutboundUrlPolicy.TryValidateControlPlaneUrl(url, _domainConfig.TrustedDomains, out normalized))
            {
                Reject(context, state, "UntrustedControlPlane");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the control plane for a replacement token using the request Id and the partial
        /// token's zone, URL, owner and correlation id. The returned value is URL-decoded and then
        /// must decrypt against the same request Id. A decryption failure returns a pair of nulls,
        /// while a parse failure throws to the caller.
        /// </summary>
        private async Task<(JObject NewData, string NewAccessToken)> GetRefreshedTokenData(WopiActionState state, BaseContainerInfo partialInfo)
        {
            var newAccessToken = await _utils.GetNewAccessTokenFromMeldaRixAsync(
                state.Id,
                partialInfo.ZoneId,
                partialInfo.MeldaRixUrl,
                partialInfo.OwnerId,
                state.LogId,
                partialInfo.MeldaRixCorrelationId);
            newAccessToken = HttpUtility.UrlDecode(newAccessToken);

            if (!ValidateAccessToken.IsValidAccessToken(_domainConfig, state.Id, newAccessToken, out string newDecryptedData))
            {
                return (null, null);
            }

            return (ParseTokenData(newDecryptedData), newAccessToken);
        }

        /// <summary>
        /// Office Online requests skip the time check unless EnforceDateTimeForOOS is set.
        /// Otherwise the request time may be up to 5 minutes ahead of now and no older than the
        /// clamped TTL. Example: TTL 60 at 12:00 UTC accepts 11:00 through 12:05. A configured 0 is
        /// clamped to 1, and the warning is logged on every call.
        /// </summary>
        private bool IsValidDateTime(WopiActionState state, DateTime dateRequestMade)
        {
            if (state.IsOfficeOnlineRequest && !_wopiOptions.EnforceDateTimeForOOS)
            {
                return true;
            }

            var now = DateTime.UtcNow;
            // The TTL is clamped to between 1 minute and one day (1440 minutes).
            var effectiveTtl = Math.Clamp(_wopiOptions.AccessTokenTTLInMinutes, 1, 1440);
            if (effectiveTtl != _wopiOptions.AccessTokenTTLInMinutes)
            {
                _logger.LogWarning(
                    "WOPI access token TTL {ConfiguredMinutes} is outside the allowed range; using {EffectiveMinutes} minutes",
                    _wopiOptions.AccessTokenTTLInMinutes,
                    effectiveTtl);
            }
            var requestTime = ToUtc(dateRequestMade);
            return requestTime <= now.AddMinutes(5)
                   && requestTime >= now.AddMinutes(-effectiveTtl);
        }

        /// <summary>
        /// Applies the partial-token maximum age, clamped to 1..120 minutes, with the same 5-minute
        /// future allowance and no Office Online bypass. Example: a configured 500 becomes 120, and
        /// a token made 10 minutes ago records age 10 and passes.
        /// </summary>
        private bool IsValidPartialDateTime(DateTime dateRequestMade, TokenPhase phase)
        {
            var now = DateTime.UtcNow;
            var effectiveTtl = Math.Clamp(_wopiOptions.PartialAccessTokenMaxAgeMinutes, 1, 120);
            if (effectiveTtl != _wopiOptions.PartialAccessTokenMaxAgeMinutes)
            {
                _logger.LogWarning(
                    "WOPI partial token maximum age {ConfiguredMinutes} is outside the allowed range; using {EffectiveMinutes} minutes",
                    _wopiOptions.PartialAccessTokenMaxAgeMinutes,
                    effectiveTtl);
            }
            var requestTime = ToUtc(dateRequestMade);
            // A request time in the future gives a negative age, which is recorded as 0.
            var age = Math.Max(0, (now - requestTime).TotalMinutes);
            PartialAgeHistogram.Record(age, new KeyValuePair<string, object>("phase", phase.ToString()));
            return requestTime <= now.AddMinutes(5)
                   && requestTime >= now.AddMinutes(-effectiveTtl);
        }

        /// <summary>
        /// A value of Unspecified kind is taken as already UTC and is not shifted; only Local
        /// values are converted.
        /// </summary>
        private static DateTime ToUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        /// <summary>
        /// Defaults to 401. The reason phrase depends only on whether the status is 500, and the
        /// specific reason string appears only in the log, never in the response. If the server
        /// exposes no response feature, no phrase is set.
        /// </summary>
        private void Reject(ActionExecutingContext actionContext, WopiActionState actionState, string reason, int statusCode = (int)HttpStatusCode.Unauthorized)
        {
            var reasonPhrase = statusCode == (int)HttpStatusCode.InternalServerError
                ? "Proof Key Validation failure"
                : "Invalid Access Token";
            var httpContext = actionContext.HttpContext;
            httpContext.Response.StatusCode = statusCode;
            var responseFeature = httpContext.Features.Get<IHttpResponseFeature>();
            if (responseFeature is not null)
            {
                responseFeature.ReasonPhrase = reasonPhrase;
            }
            // Setting a Result short-circuits the action. Because OnActionExecuted will not run,
            // completion is logged below instead.
            actionContext.Result = new StatusCodeResult(statusCode);
            _logger.LogWarning("WOPI request rejected: {Reason}", reason);
            LogRequestCompletion(httpContext, actionContext.ActionDescriptor as ControllerActionDescriptor, actionState, statusCode, reasonPhrase);
        }

        /// <summary>
        /// Logs "Request completed" with status, phrase, exception flag and elapsed time.
        /// RequestStartTime is treated as UTC. With a null state, the elapsed time is null and the
        /// log state is an empty dictionary, so the status is not included.
        /// </summary>
        private void LogRequestCompletion(
            HttpContext context,
            ControllerActionDescriptor actionDescriptor,
            WopiActionState actionState,
            int? statusCode,
            string reasonPhrase,
            Exception exception = null)
        {
            var timeTakenMs = actionState is null
                ? (long?)null
                : (long)(DateTimeOffset.UtcNow - new DateTimeOffset(actionState.RequestStartTime, TimeSpan.Zero)).TotalMilliseconds;

            _logger.LogInformation(
                actionState?.ToRichLogState(context, actionDescriptor, new Dictionary<string, object>
                {
                    ["StatusCode"] = statusCode?.ToString(),
                    ["ReasonPhrase"] = reasonPhrase,
                    ["HasException"] = exception is not null,
                    ["TimeTakenMs"] = timeTakenMs
                }) ?? new Dictionary<string, object>(),
                "Request completed");
        }
    }
}
