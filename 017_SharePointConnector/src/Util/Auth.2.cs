/*
 * Lets request code run as the caller's Windows account, and restores that caller's principal from
 * a cookie-keyed cache entry. Impersonate switches the thread to the given identity, or to the
 * current HTTP user's identity, and returns a context that callers hand to UnImpersonate to switch
 * back. SetCurrentPrincipalFromSessionCookie reads the auth cookie and uses its value as the
 * ASP.NET cache key for a SessionCookieAttribute. When it finds one, it makes that entry's
 * principal the current user.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using System;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Security;

namespace SharePointConnector.Util
{
    public class Auth
    {
        internal const String CookieName = "SPConnector_AuthId";
        private static ILogger<Auth> _logger = new SzcLogger<Auth>();

        /// <summary>
        /// The constructor is protected so the class is not created directly; all its members are
        /// static.
        /// </summary>
        protected Auth()
        {
        }

        /// <summary>
        /// Impersonates the user
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        public static WindowsImpersonationContext Impersonate(IIdentity identity = null)
        {
            String name = WindowsIdentity.GetCurrent().Name;
            _logger.LogDebug("Identity before impersonation: " + name);

            WindowsIdentity winIdentity;
            // When no identity is passed, the current request's user is used; either way the cast
            // needs a WindowsIdentity and throws InvalidCastException otherwise.
            if (identity == null)
            {
                winIdentity = (WindowsIdentity)HttpContext.Current.User.Identity;
            }
            else
            {
                winIdentity = (WindowsIdentity)identity;
            }
            if (winIdentity.IsAuthenticated)
            {
                WindowsImpersonationContext context = winIdentity.Impersonate();
                name = WindowsIdentity.GetCurrent().Name;
                return context;
            }
            // An unauthenticated identity gives null, which UnImpersonate accepts, so callers can
            // pass the result straight through.
            return null;
        }

        /// <summary>
        /// Revert the impersonation
        /// </summary>
        /// <param name="context"></param>
        public static void UnImpersonate(WindowsImpersonationContext context)
        {
            String name = WindowsIdentity.GetCurrent().Name;
            // A null context means nothing was impersonated, so only the identity is logged.
            if (context != null)
            {
                context.Undo();
            }
            name = WindowsIdentity.GetCurrent().Name;
            _logger.LogDebug("Identity after unimpersonation: " + name);
        }

        /// <summary>
        /// Sets the CurrentPrincipal if the identity from the SessionCookieAttribute object exists.
        /// </summary>
        public static void SetCurrentPrincipalFromSessionCookie()
        {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[CookieName];
            if (cookie != null)
            {
                string authCookieValue = cookie.Value;
                if (!string.IsNullOrEmpty(authCookieValue))
                {
                    // Get the identity from a SessionCookieAttribute object that is cached 
                    // using the value of the user's cookie as an index.
                    var sessionCookieAttribute = HttpContext.Current.Cache[authCookieValue] as SessionCookieAttribute;

                    if (sessionCookieAttribute != null)
                    {
                        var principal = sessionCookieAttribute.Principal;

                        // We only want to add to the ref count once.
                        if (!sessionCookieAttribute.DangerousRefAdded)
                        {
                            // DangerousAddRef raises the token handle's reference count so the
                            // cached principal's token stays usable across requests; the flag
                            // keeps this to one increment per cached entry.
                            bool success = true;
                            ((WindowsIdentity)principal.Identity).AccessToken.DangerousAddRef(ref success);
                            sessionCookieAttribute.DangerousRefAdded = true;

                            // Reset the cache for another 24 hours from now
                            HttpContext.Current.Cache.Insert(authCookieValue, sessionCookieAttribute, null, Cache.NoAbsoluteExpiration, TimeSpan.FromHours(24),
                                CacheItemPriority.High, SetSessionCookieAttribute.ReleaseSafeHandleCallback);
                        }

                        // Both are set so request-level and thread-level principal checks see the
                        // same user.
                        HttpContext.Current.User = principal;
                        Thread.CurrentPrincipal = principal;
                    }
                }
            }
        }
    }
}
