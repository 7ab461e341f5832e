/*
 * Builds a WopiActionState for each executing MVC action from its HTTP request. It flags Office
 * Online calls by their proof headers, picks a log id from the WOPI correlation or session header,
 * takes the access token from the query string or the Authorization header, and records the route
 * id, caller info and start time. It also reads a correlation id out of token JSON.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json.Linq;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.StorageCenter.Wopi.Extensions;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public class WopiActionStateFactory : IWopiActionStateFactory
    {
        private readonly IUtils _utils;

        public WopiActionStateFactory(IUtils utils)
        {
            _utils = utils ?? throw new ArgumentNullException(nameof(utils));
        }

        public WopiActionState GetState(ActionExecutingContext actionContext)
        {
            var context = new WopiActionState();
            var request = actionContext.HttpContext.Request;

            context.IsOfficeOnlineRequest = IsOfficeOnlineRequest(request);

            // The correlation header wins; a blank one falls back to the session header, and with
            // neither header LogId is an empty string.
            context.LogId = request.Headers["X-WOPI-CorrelationID"].FirstOrDefault() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(context.LogId))
            {
                context.LogId = request.Headers["X-WOPI-SessionId"].FirstOrDefault() ?? string.Empty;
            }

            // The access_token query value takes precedence; the Authorization header is used only
            // when it is missing or blank.
            context.AccessToken = request.Query["access_token"].FirstOrDefault();
            if (string.IsNullOrWhiteSpace(context.AccessToken))
            {
                // Splits on spaces and takes the second part, so "Bearer abc" yields "abc"; a
                // header with no space yields null.
                var bearerPath = request.Headers.Authorization.FirstOrDefault()?.Split(' ');
                context.AccessToken = bearerPath != null && bearerPath.Length > 1 ? bearerPath[1] : null;
                // Only a header token is URL-decoded here, since ASP.NET Core already decodes
                // query values.
                context.AccessToken = HttpUtility.UrlDecode(context.AccessToken);
            }

            // The partial-token check sees the token before Regex.Unescape below runs, so any
            // backslash escapes are still in place.
            context.IsPartialAccessToken = _utils?.IsPartialAccessToken(context.AccessToken) ?? false;

            if (!string.IsNullOrWhiteSpace(context.AccessToken))
            {
                context.AccessToken = Regex.Unescape(context.AccessToken);
            }

            if (actionContext.ActionArguments.ContainsKey("id"))
            {
                // The cast throws if the bound id argument is not a string.
                context.Id = (string)actionContext.ActionArguments["id"];
            }
            else
            {
                context.Id = string.Empty;
            }

            context.CallerInfo = GetCallerInfo(request);

            context.RequestStartTime = DateTimeOffset.UtcNow.Ticks;

            return context;
        }

        public string RetrieveMeldaRixCorrelationId(JObject tokenData)
        {
            // Returns null when the token data lacks the property, otherwise the string form of
            // its value.
            if (!tokenData.TryGetValue(Constants.RequestContext.SfCorrelationIdPropertyName, out var scCorrelId))
            {
                return null;
            }

            return scCorrelId?.ToString();
        }

        private WopiCallerInfo GetCallerInfo(HttpRequest request)
        {
            var remoteIpAddress = request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            var forwardedFor = request.GetRequestHeaderCombinedValue(Constants.RequestContext.ForwardedForHeaderName);
            var referrer = request.GetRequestHeaderCombinedValue(Constants.RequestContext.ReferrerHeaderName);
            var userAgent = request.GetRequestHeaderCombinedValue(Constants.RequestContext.UserAgentHeaderName);

            var callerInfo = new WopiCallerInfo(remoteIpAddress, forwardedFor, referrer, userAgent);

            return callerInfo;
        }

        private bool IsOfficeOnlineRequest(HttpRequest request)
        {
            // Either the current or the old proof header marks the request as coming from Office
            // Online.
            return request.Headers.Keys.Contains("X-WOPI-Proof") || request.Headers.Keys.Contains("X-WOPI-ProofOld");
        }
    }

    /// <summary>
    /// Immutable record of the socket address plus the forwarded-for, referrer and user-agent
    /// header values.
    /// </summary>
    public class WopiCallerInfo
    {
        public WopiCallerInfo(string ipAddress, string forwardedFor, string referrer, string userAgent)
        {
            IpAddress = ipAddress;
            ForwardedFor = forwardedFor;
            Referrer = referrer;
            UserAgent = userAgent;
        }

        public string IpAddress { get; }
        public string ForwardedFor { get; }
        public string Referrer { get; }
        public string UserAgent { get; }
    }
}
