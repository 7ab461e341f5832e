using Microsoft.Extensions.Logging;
using NetworkShareConnector.Util;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace NetworkShareConnector
{
	/// <summary>
	/// This attribute is to set Forms Authentication cookie for all API calls from here on.
	/// It also sets the current principal obtained from Windows Auth
	/// Note: This is a HttpConfig Global Attribute that is applied to all API Requests
	/// </summary>
	public class SetSessionCookieAttribute : ActionFilterAttribute
	{
		private readonly bool _performZuidLookup;

		private static readonly ILogger<SetSessionCookieAttribute> _logger = new SzcLogger<SetSessionCookieAttribute>();

		/// <summary>
		/// Constructor
		/// </summary>
		public SetSessionCookieAttribute(bool performZuidLookup = false)
		{
			_performZuidLookup = performZuidLookup;
		}

		/// <summary>
		/// Set the required attributes in session cookie for the current user.
		/// When using a control plane and direct connections: fetch the user's ZUID,
		/// and create an API authentication header that is passed around for all subsequent
		/// API calls
		/// </summary>
		/// <param name="actionContext"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public override async Task OnActionExecutingAsync(HttpActionContext actionContext,
			CancellationToken cancellationToken)
		{
			// Check for on-premise directory
			string zoneUserId = "";
			// The ZUID lookup runs only when enabled for this filter, the request is not marked
			// direct=true (case-insensitive), and a control plane exists; otherwise zoneUserId
			// stays empty.
			if (_performZuidLookup
				&& !actionContext.Request.GetQueryNameValuePairs()
					.Any(nvp => "direct".Equals(nvp.Key, StringComparison.OrdinalIgnoreCase)
								&& "true".Equals(nvp.Value, StringComparison.OrdinalIgnoreCase))
				&& OnPremise.HasControlPlane()
				)
			{
				zoneUserId = await Auth.GetZoneUserIdAsync(actionContext.Request);
			} 
			
			IPrincipal principal = HttpContext.Current.User;

			//Lookup for AuthId Cookie
			var authCookie = HttpContext.Current.Request.Cookies[Auth.CookieName];

			string authKey;

			// this is an attempt at identifying if it's "first contact" - likely if we are not seeing
			// the auth cookie (it's missing or has expired in the conversation)
			if (authCookie==null)
			{ 
				// Generate a random string which will be used for authentication
				authKey = Utils.GetRandomString(32);

				// Add the forms cookie
				authCookie = NewAuthCookie(authKey);

				// A value of zero or less leaves Expires unset, which makes this a browser-session
				// cookie.
				var configExpiration = (int)MeldaRix.Libraries.V6Compatibility.V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.NetworkShareConnectorOptions>().AuthCookieTTL.TotalHours;
				if (configExpiration > 0)
				{
					authCookie.Expires = DateTime.Now.AddHours(configExpiration); //custom cookie expiration
				}
				HttpContext.Current.Response.SetCookie(authCookie);
			} else 
			{
				// there's a cookie for the user's authentication cache - get it!
				authKey = authCookie.Value;
			}

			// The cookie value is only a cache key; the server-side cache holds the principal and
			// ZUID.
			var attributeObj = HttpContext.Current.Cache[authKey] as SessionCookieAttribute;

			if (attributeObj == null)
			{
				// The cast assumes Windows authentication; any other identity type throws
				// InvalidCastException here.
				var access = ((WindowsIdentity) principal.Identity).AccessToken;
				// Cache the session attributes in server AS WELL
				var refAdded = true;
				((WindowsIdentity) principal.Identity).AccessToken.DangerousAddRef(ref refAdded);
				// Create a session cookie attribute and save all status
				attributeObj = new SessionCookieAttribute(principal, zoneUserId) {DangerousRefAdded = true};

				// Here, we insert the session attributes object into HttpContext cache with the same key for validation in subsequent calls
				HttpContext.Current.Cache.Add(
					authKey,
					attributeObj,
					null,
					Cache.NoAbsoluteExpiration,
					TimeSpan.FromHours(24),
					CacheItemPriority.High,
					ReleaseSafeHandleCallback
				);
			}
			else if (string.IsNullOrEmpty(attributeObj.ZoneUserId)) //if we saved the authkeyId with AD info only, then save the zuid
			{
				// Fills in a ZUID on an entry first cached without one; a non-empty cached ZUID is
				// never replaced.
				attributeObj.ZoneUserId = zoneUserId;
			}
			await base.OnActionExecutingAsync(actionContext, cancellationToken);			
		}

		/// <summary>
		/// Built apart from OnActionExecutingAsync: Mono's System.Web has no SameSiteMode, and a request that already
		/// carries the cookie must not need it.
		/// </summary>
		private static HttpCookie NewAuthCookie(string authKey)
		{
			return new HttpCookie(Auth.CookieName, authKey)
			{
				Path = HttpContext.Current.Request.ApplicationPath,
				Secure = true,
				HttpOnly = true,
				SameSite = SameSiteMode.None
			};
		}

        /// <summary>
        /// Releases an AccessToken that was manually incremented by HttpContext.Cache timeout logic.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="reason"></param>
        public static void ReleaseSafeHandleCallback(string key, object value, CacheItemRemovedReason reason)
        {
            // Runs when the cache entry expires after 24 idle hours or is removed, and also when
            // Auth replaces the entry with Insert.
            SessionCookieAttribute sca = (SessionCookieAttribute)value;
            WindowsIdentity id = (WindowsIdentity)sca.Principal.Identity;

            // If the token is not closed and the token was manually referenced, then release it.
            if (!id.AccessToken.IsClosed && sca.DangerousRefAdded)
            {
                id.AccessToken.DangerousRelease();
            }

            // Marks the handle invalid even when no manual reference was added, so this
            // principal's token is unusable after removal.
            id.AccessToken.SetHandleAsInvalid();
            _logger.LogDebug("ReleaseSafehandleCallBack: Manually added Ref released");
        }
	}
}
