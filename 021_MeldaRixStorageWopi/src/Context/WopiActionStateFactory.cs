/*
 * Builds a WopiActionState for each Web API action from the request headers, query string, action
 * arguments and host context, and separately reads a correlation id out of decrypted JSON.
 * GetState fills the log id, access token, partial-token flag, id, caller info and start time, and
 * leaves DecryptedData and MeldaRixCorrelationId unset.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http.Controllers;
using Newtonsoft.Json.Linq;
using MeldaRix.Storage.Wopi.Extensions;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;

namespace MeldaRix.Storage.Wopi.Context
{
	public class WopiActionStateFactory : IWopiActionStateFactory
	{
		internal const string ForwardedForHeaderName = "X-Forwarded-For";
		internal const string ReferrerHeaderName = "Referer";
		internal const string UserAgentHeaderName = "User-Agent";
		internal const string SfCorrelationIdPropertyName = "MeldaRixCorrelationId";
		private readonly IUtils _utils;

		public WopiActionStateFactory(IUtils utils)
		{
			_utils = utils ?? throw new ArgumentNullException(nameof(utils));
		}

		public WopiActionState GetState(HttpActionContext actionContext)
		{
			var actionState = new WopiActionState();
			var request = actionContext.Request;

			actionState.IsOfficeOnlineRequest = IsOfficeOnlineRequest(request);

			// The correlation id header wins; the session id is used only when that header is
			// absent or blank.
			actionState.LogId = request.Headers.TryGetValues("X-WOPI-CorrelationID", out var correlationIdValues)
				? correlationIdValues.FirstOrDefault()
				: string.Empty;

			if (string.IsNullOrWhiteSpace(actionState.LogId))
			{
				actionState.LogId = request.Headers.TryGetValues("X-WOPI-SessionId", out var sessionIdValues)
				? sessionIdValues.FirstOrDefault()
				: string.Empty;
			}

			// ParseQueryString already URL-decodes query values, so only the Authorization
			// fallback needs an explicit decode.
			actionState.AccessToken = HttpUtility
				.ParseQueryString(request.RequestUri.Query)
				.Get("access_token");

			if (string.IsNullOrWhiteSpace(actionState.AccessToken))
			{
				actionState.AccessToken = request.Headers.Authorization?.Parameter;
				actionState.AccessToken = HttpUtility.UrlDecode(actionState.AccessToken);
			}

			// The partial check sees the token before Regex.Unescape, so it works on the text as
			// received.
			actionState.IsPartialAccessToken = _utils?.IsPartialAccessToken(actionState.AccessToken)
				?? false;

			if (!string.IsNullOrWhiteSpace(actionState.AccessToken))
			{
				actionState.AccessToken = Regex.Unescape(actionState.AccessToken);
			}

			if (actionContext.ActionArguments.ContainsKey("id"))
			{
				actionState.Id = (string)actionContext.ActionArguments["id"];
			}
			else
			{
				actionState.Id = string.Empty;
			}

			actionState.CallerInfo = GetCallerInfo(request);
			actionState.RequestStartTime = DateTimeOffset.UtcNow.Ticks;

			return actionState;
		}
		public string RetrieveMeldaRixCorrelationId(string decryptedData)
		{
			string correlationId = null;
			try
			{
				// Any parse failure, including null or non-object JSON, yields null, as does a
				// missing property.
				if (JObject.Parse(decryptedData).TryGetValue(SfCorrelationIdPropertyName, out var value))
				{
					correlationId = value?.ToString();
				}
			}
			catch { }

			return correlationId;
		}

		private WopiCallerInfo GetCallerInfo(HttpRequestMessage request)
		{
			string ipAddress = null;
			// MS_HttpContext is present when hosted on ASP.NET; when it is absent the IP address
			// stays null.
			if (request.Properties.TryGetValue("MS_HttpContext", out var httpContext))
			{
				ipAddress = (httpContext as HttpContextBase)?.Request.UserHostAddress;
			}

			return new WopiCallerInfo(
				ipAddress: ipAddress,
				forwardedFor: request.GetRequestHeaderCombinedValue(ForwardedForHeaderName),
				referrer: request.GetRequestHeaderCombinedValue(ReferrerHeaderName),
				userAgent: request.GetRequestHeaderCombinedValue(UserAgentHeaderName));
		}

		private bool IsOfficeOnlineRequest(HttpRequestMessage request)
		{
			// Only the presence of either proof header is checked here, not its value.
			return request.Headers.Contains("X-WOPI-Proof") ||
				request.Headers.Contains("X-WOPI-ProofOld");
		}
	}
}
