/*
 * Issues an SSO session cookie. SetCookie fills the session-cookie attribute from the principal
 * and stores it in the ASP.NET cache under a new random key. It also drops the cache entry named
 * by any existing cookie of the same name. SetAuthCookie then writes that key to the response, so
 * later requests can find the cached attribute through the cookie value.
 */
namespace SharePointConnector.SSO
{
    using MeldaRix.Libraries;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.StorageCenter.Connector.Web.Shared.SSO;
    using System;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Caching;

    public class SSOHelper : ISSOHelper
    {
        public void SetCookie(IPrincipal principal, string cookieName, MeldaRix.StorageCenter.Connector.Web.Shared.SSO.ISessionCookieAttribute sessionCookieAttribute)
        {
            HttpContext current = HttpContext.Current;
            try
            {
                HttpCookie cookie = current.ApplicationInstance.Context.Request.Cookies[cookieName];
                string authID = Guid.NewGuid().ToString("n");
                // The attribute is filled from the principal before it is cached, so the cached
                // object carries that state.
                sessionCookieAttribute.SetSessionCookieAttribute(principal, string.Empty);
                // Only an entry holding a session-cookie attribute is evicted, so other cache data
                // whose key matches the old cookie value is left alone.
                if (cookie != null && !string.IsNullOrEmpty(cookie.Value) && current.Cache[cookie.Value] is MeldaRix.StorageCenter.Connector.Web.Shared.SSO.ISessionCookieAttribute)
                {
                    current.Cache.Remove(cookie.Value);
                }
                // The key is a 32-hex-digit GUID, and the sliding expiration drops the entry after
                // 24 hours without access.
                current.Cache.Insert(authID, sessionCookieAttribute, null, Cache.NoAbsoluteExpiration, TimeSpan.FromHours(24.0), CacheItemPriority.High, null);
                this.SetAuthCookie(authID, cookieName);
            }
            catch (Exception exception)
            {
                // The exception is logged and then rethrown, so callers still see the failure.
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Security, "SSOUtility/SetCookieWithToken failed to set token. Exception: " + exception);
                throw;
            }
        }

        private void SetAuthCookie(string authID, string cookieName)
        {
            HttpCookie cookie = new HttpCookie(cookieName, authID) {
                Path = HttpContext.Current.Request.ApplicationPath,
                Secure = true,
                HttpOnly = true
            };
            int authCookieExpirationHours = SharePointConnector.Util.Configuration.AuthCookieExpirationHours;
            // With zero or negative hours no Expires is set, so the browser keeps the cookie only
            // for its session; with 8 it expires eight hours from now.
            if (authCookieExpirationHours > 0)
            {
                cookie.Expires = DateTime.Now.AddHours(authCookieExpirationHours);
            }
            // Browsers accept SameSite=None only on Secure cookies, which this one is, so it is
            // also sent on cross-site requests.
            cookie.SameSite = SameSiteMode.None;
            HttpContext.Current.Response.SetCookie(cookie);
        }
    }
}
