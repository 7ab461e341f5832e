using System;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using DocumentumConnector.Util;

namespace DocumentumConnector
{
    /// <summary>
    /// Keeps the caller's session under the DocumentumConnector_AuthId cookie: the principal is cached under the
    /// cookie value (read back by Auth.SetCurrentPrincipalFromSessionCookie), and the Basic credentials of the request
    /// under "&lt;value&gt;_user" / "&lt;value&gt;_pswd" (read back by DocumentumUtility.RetrieveCredsForBasicAuth for
    /// the repository calls).
    /// </summary>
    public class SetSessionCookieAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// When set, the caller's zone user id is looked up (unless the request says direct=true) and kept with the
        /// session.
        /// </summary>
        public bool PerformZuidLookup { get; set; }

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            string zoneUserId = PerformZuidLookup && !actionContext.Request.GetQueryNameValuePairs().Any(nvp => "direct".Equals(nvp.Key, StringComparison.OrdinalIgnoreCase) && "true".Equals(nvp.Value, StringComparison.OrdinalIgnoreCase))
                && MeldaRix.Libraries.StorageCenter.OnPremise.HasControlPlane()
                ? await ShareUtility.GetZoneUserIdAsync(actionContext.Request)
                : string.Empty;

            var cookie = HttpContext.Current.Request.Cookies[Auth.CookieName];
            string cookieValue;
            if (cookie == null || string.IsNullOrEmpty(cookie.Value))
            {
                cookieValue = MeldaRix.Libraries.StorageCenter.Utils.GetRandomString(32);
                cookie = new HttpCookie(Auth.CookieName, cookieValue)
                {
                    Path = HttpContext.Current.Request.ApplicationPath,
                    Secure = true,
                    HttpOnly = true
                };
                var hours = Configuration.AuthCookieExpirationHours;
                if (hours > 0)
                {
                    cookie.Expires = DateTime.Now.AddHours(hours);
                }
                HttpContext.Current.Response.SetCookie(cookie);
                // The rest of this request reads the cookie as the next requests will send it.
                HttpContext.Current.Request.Cookies.Set(cookie);
            }
            else
            {
                cookieValue = cookie.Value;
            }

            var session = HttpContext.Current.Cache[cookieValue] as SessionCookie;
            if (session == null)
            {
                HttpContext.Current.Cache.Add(cookieValue, new SessionCookie(HttpContext.Current.User, zoneUserId), null,
                    Cache.NoAbsoluteExpiration, TimeSpan.FromHours(24), CacheItemPriority.High, null);
            }
            else if (string.IsNullOrEmpty(session.ZoneUserId))
            {
                session.ZoneUserId = zoneUserId;
            }

            var authorization = actionContext.Request.Headers.Authorization;
            if (authorization != null && string.Equals(authorization.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) && authorization.Parameter != null)
            {
                string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter));
                int colon = credentials.IndexOf(':');
                if (colon > 0)
                {
                    HttpContext.Current.Cache.Insert(cookieValue + "_user", credentials.Substring(0, colon), null,
                        Cache.NoAbsoluteExpiration, TimeSpan.FromHours(24), CacheItemPriority.High, null);
                    HttpContext.Current.Cache.Insert(cookieValue + "_pswd", OnPremise.ToSecureString(credentials.Substring(colon + 1)), null,
                        Cache.NoAbsoluteExpiration, TimeSpan.FromHours(24), CacheItemPriority.High, null);
                }
            }

            await base.OnActionExecutingAsync(actionContext, cancellationToken);
        }
    }

    /// <summary>
    /// The principal of a session and its zone user id, cached under the session cookie's value.
    /// </summary>
    public class SessionCookie : IPrincipal
    {
        public SessionCookie(IPrincipal principal, string zoneUserId)
        {
            Principal = principal;
            ZoneUserId = zoneUserId;
        }

        public IPrincipal Principal { get; }

        public string ZoneUserId { get; set; }

        public IIdentity Identity => Principal?.Identity;

        public bool IsInRole(string role) => Principal != null && Principal.IsInRole(role);
    }
}
