/*
 * Builds the WopiActionState for each request from the MVC action context. It marks the request as
 * Office Online when proof headers are present. The log id comes from the WOPI correlation header,
 * or from the session header when that is blank. The access token comes from the query string or
 * the Authorization header, and the state also records the route id, the caller details and the
 * start time. IUtils is the only dependency and decides whether a token is partial.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldaRix.Libraries;
using MeldaRix.StorageCenter.Wopi.Extensions;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    /// <summary>
    /// Creates a WopiActionState instance for an incoming action, populating all relevant properties from
    /// known request or action paramters
    /// </summary>
    public class WopiActionStateFactory : IWopiActionStateFactory
    {
        private readonly IUtils _utils;

        public WopiActionStateFactory(IUtils utils)
        {
            _utils = utils ?? throw new ArgumentNullException(nameof(utils));
        }

        public WopiActionState GetState(ActionExecutingContext actionContext)
        {
            var actionState = new WopiActionState();
            var request = actionContext.HttpContext.Request;

            actionState.IsOfficeOnlineRequest = IsOfficeOnlineRequest(request);

            // The session id is used only when the correlation id is missing or whitespace; if
            // both are absent, LogId is an empty string.
            actionState.LogId = request.Headers["X-WOPI-CorrelationID"].FirstOrDefault() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(actionState.LogId))
            {
                actionState.LogId = request.Headers["X-WOPI-SessionId"].FirstOrDefault() ?? string.Empty;
            }

            actionState.AccessToken = request.Query["access_token"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(actionState.AccessToken))
            {
                // Takes the part after the first space, e.g. "Bearer abc%3D" gives "abc%3D", and
                // UrlDecode then gives "abc=". With no Authorization header, ?. yields null and
                // the token stays null.
                actionState.AccessToken = request
                    .Headers.Authorization.FirstOrDefault()?
                    .Split(" ", StringSplitOptions.None)[1];
                actionState.AccessToken = HttpUtility.UrlDecode(actionState.AccessToken);
            }

            // The partial-token check sees the token before Regex.Unescape runs below.
            actionState.IsPartialAccessToken = _utils?.IsPartialAccessToken(actionState.AccessToken) ?? false;

            if (!string.IsNullOrWhiteSpace(actionState.AccessToken))
            {
                actionState.AccessToken = Regex.Unescape(actionState.AccessToken);
            }

            if (actionContext.ActionArguments.ContainsKey("id"))
            {
                // The cast requires the "id" argument to be a string; any other type throws
                // InvalidCastException.
                actionState.Id = (string)actionContext.ActionArguments["id"];
            }
            else
            {
                actionState.Id = string.Empty;
            }

            actionState.CallerInfo = GetCallerInfo(request);

            // UTC ticks are 100-nanosecond units, so elapsed time is a later tick count minus this
            // one.
            actionState.RequestStartTime = DateTimeOffset.UtcNow.Ticks;

            return actionState;
        }

        /// <summary>
        /// Returns null when the data is not a JSON object, the exact-case key is absent, or
        /// parsing throws; any exception is swallowed by the empty catch.
        /// </summary>
        public string RetrieveMeldaRixCorrelationId(string decryptedData)
        {
            string result = null;

            try
            {
                var obj = JObject.Parse(decryptedData);
                if (obj.TryGetValue("MeldaRixCorrelationId", out var token))
                {
                    result = token?.ToString();
                }
            }
            catch { }

            return result;
        }

        private WopiCallerInfo GetCallerInfo(HttpRequest request)
        {
            return new WopiCallerInfo(
                request.HttpContext.Connection.RemoteIpAddress.ToString(),
                request.GetRequestHeaderCombinedValue(Constants.RequestContext.ForwardedForHeaderName),
                request.GetRequestHeaderCombinedValue(Constants.RequestContext.ReferrerHeaderName),
                request.GetRequestHeaderCombinedValue(Constants.RequestContext.UserAgentHeaderName));
        }

        /// <summary>
        /// Only the presence of either proof header counts; the signature itself is not checked
        /// here.
        /// </summary>
        private bool IsOfficeOnlineRequest(HttpRequest request)
        {
            return request.Headers.Keys.Contains("X-WOPI-Proof") || request.Headers.Keys.Contains("X-WOPI-ProofOld");
        }
    }
}
