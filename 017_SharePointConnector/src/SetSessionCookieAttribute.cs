/*
 * Before a Web API action runs, ties each client to a random id kept in the SPConnector_AuthId
 * cookie, and caches a SessionCookieAttribute under that id. The cached entry holds the current
 * Windows principal and an optional zone user id. On the first request for an uncached id, it adds
 * a reference to the principal's access token, caches the entry with a 24-hour sliding expiration
 * and may also cache Basic-auth credentials under keys derived from the id. When the cache removes
 * the entry, ReleaseSafeHandleCallback releases that token reference. Later requests only fill in
 * a missing zone user id.
 */
namespace SharePointConnector
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Caching;
    using System.Web.Http.Controllers;
    using System.Web.Http.Filters;

    using Microsoft.SharePoint.Client;

    using SharePointConnector.Util;

    using MeldaRix.Libraries;
    using MeldaRix.Libraries.Logging;

    using MeldaRixPreferences = MeldaRix.StorageCenter.Common.Preferences;
    using System.Security.Principal;
    using Microsoft.Extensions.Logging;
    using System.Text;
    using System.Security;

    /// <summary>
    /// Sets an Http cookie that maps SP Session to ActAsUser Cookie
    /// </summary>
    public class SetSessionCookieAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Static so that the static removal callback can log as well as the instances.
        /// </summary>
        private static readonly ILogger<SetSessionCookieAttribute> _logger = new SzcLogger<SetSessionCookieAttribute>();

        /// <summary>
        /// Indicates if the actAsUser should be performed by looking up the zoneUserId
        /// (as opposed to using the actAsUser provided in the Authorization header from the plugin)
        /// </summary>
        private readonly bool _performZuidLookup;

        /// <summary>
        /// With the default of false, every cached entry gets an empty zone user id.
        /// </summary>
        public SetSessionCookieAttribute(bool performZuidLookup = false)
        {
            _performZuidLookup = performZuidLookup;
        }


        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            // The lookup runs only when all of these hold: lookup is enabled, HasControlPlane
            // returns true, and the query has no direct=true pair. The key and value are compared
            // case-insensitively, so ?Direct=TRUE also skips the lookup and yields an empty
            // string.
            string zoneUserId = _performZuidLookup && !actionContext.Request.GetQueryNameValuePairs().Any(nvp => "direct".Equals(nvp.Key, StringComparison.OrdinalIgnoreCase) && "true".Equals(nvp.Value, StringComparison.OrdinalIgnoreCase))
                && MeldaRix.Libraries.StorageCenter.OnPremise.HasControlPlane() == true
                ? await ShareUtility.GetZoneUserIdAsync(actionContext.Request)
                : string.Empty;

            // The casts below require this principal's identity to be a WindowsIdentity.
            IPrincipal currPrincipal = HttpContext.Current.User;
            var cookie = HttpContext.Current.Request.Cookies["SPConnector_AuthId"];

            string cookieValue;

            if (cookie == null)
            {
                // The 32-character random value becomes the cache key for everything stored for
                // this client.
                cookieValue = MeldaRix.Libraries.StorageCenter.Utils.GetRandomString(32);

                // The path limits the cookie to this application. Secure with SameSite None lets
                // browsers send it on cross-site requests over HTTPS only.
                cookie = new HttpCookie("SPConnector_AuthId", cookieValue)
                {
                    Path = HttpContext.Current.Request.ApplicationPath,
                    Secure = true,
                    HttpOnly = true,
                    SameSite = SameSiteMode.None
                };

                var hours = Configuration.AuthCookieExpirationHours;

                // Zero or negative hours leave Expires unset, so the browser keeps a session
                // cookie. For example, 8 gives an expiry eight hours from now.
                if (hours > 0)
                {
                    cookie.Expires = DateTime.Now.AddHours(hours);
                }

                // Only a new cookie is written; an existing one is reused as is.
                HttpContext.Current.Response.SetCookie(cookie);
            }
            else
            {
                cookieValue = cookie.Value;
            }

            // This is null for a new id, and also after the entry slid out of the cache or was
            // evicted.
            var sessionCookieAttrib = HttpContext.Current.Cache[cookieValue] as SessionCookieAttribute;

            if (sessionCookieAttrib == null)
            {
                // Hold on to the token if we ever want to create a new WindowsIdentity with Impersonation
                var handle = ((WindowsIdentity)currPrincipal.Identity).AccessToken;
                // DangerousAddRef keeps the token handle alive while the cached principal holds
                // it. The DangerousRefAdded flag tells the removal callback that a matching
                // release is owed.
                var success = true;
                ((WindowsIdentity)currPrincipal.Identity).AccessToken.DangerousAddRef(ref success);

                sessionCookieAttrib = new SessionCookieAttribute(currPrincipal, zoneUserId);
                sessionCookieAttrib.DangerousRefAdded = true;
                // A 24-hour sliding expiration, renewed on each access. Any removal runs
                // ReleaseSafeHandleCallback.
                HttpContext.Current.Cache.Add(
                    cookieValue,
                    sessionCookieAttrib,
                    null,
                    Cache.NoAbsoluteExpiration,
                    TimeSpan.FromHours(24),
                    CacheItemPriority.High,
                    ReleaseSafeHandleCallback);
                // This runs only when the config value is exactly "1" and the header scheme is
                // Basic, compared case-insensitively.
                if (SPOnPremise.ReadFromConfigFile("CacheCredentials") == "1" && actionContext.Request.Headers.Authorization != null && string.Compare(actionContext.Request.Headers.Authorization.Scheme, "Basic", true) == 0)
                {
                    // Decoding of Base64 Authorization from Authorization Header
                    string base64Credentials = actionContext.Request.Headers.Authorization.Parameter;
                    string credentialsString = Encoding.UTF8.GetString(Convert.FromBase64String(base64Credentials));
                    // The decoded text is split at its first colon. For example, "user:p:w" gives
                    // the username "user" and the password "p:w".
                    string username = credentialsString.Substring(0, credentialsString.IndexOf(":"));
                    SecureString password = SPOnPremise.ToSecureString(credentialsString.Substring(credentialsString.IndexOf(":") + 1));

                    // Placing the username in Cache
                    HttpContext.Current.Cache.Add(
                        cookieValue + "_user",
                        username,
                        null,
                        Cache.NoAbsoluteExpiration,
                        TimeSpan.FromHours(24),
                        CacheItemPriority.High,
                        null);

                    //Placing the password in cache
                    HttpContext.Current.Cache.Add(
                        cookieValue + "_pswd",
                        password,
                        null,
                        Cache.NoAbsoluteExpiration,
                        TimeSpan.FromHours(24),
                        CacheItemPriority.High,
                        null);
                }

            }
            else if (string.IsNullOrEmpty(sessionCookieAttrib.ZoneUserId))
            {
                // An existing entry keeps its original principal. A zone user id that is already
                // set is never overwritten.
                sessionCookieAttrib.ZoneUserId = zoneUserId;
            }

            await base.OnActionExecutingAsync(actionContext, cancellationToken);
        }

        /// <summary>
        /// Matches CacheItemRemovedCallback and runs for every removal reason, whether expiry,
        /// eviction or explicit removal.
        /// </summary>
        public static void ReleaseSafeHandleCallback(string key, object value, CacheItemRemovedReason reason)
        {
           
            // Release the safe handle if DangerousRefAdded in SetSessionCookieAttribute.OnActionExecutingAsync() is true
            // This is needed for a mixed mode login where the clientContext is impersonableted to a specific account and additional SharePoint
            // calls w/o impersonation are made. We weren't able to determine the session state from the User.Principal since impersonation done in OnActionExecutingAsync() can't be undone.
            // We obtained the dangerous safe handle which doesn't release the handle unless a call to Dispose() or Close() is made.
            var principal = ((SessionCookieAttribute)value).Principal;
            var windowsIdentity = (WindowsIdentity)principal.Identity;
            // Releases only the reference added when the entry was cached, and only while the
            // handle is still open.
            if (!windowsIdentity.AccessToken.IsClosed && ((SessionCookieAttribute)value).DangerousRefAdded)
            {
                windowsIdentity.AccessToken.DangerousRelease();
            }
            // Runs even when no release happened, so the cached token can't be used after removal.
            windowsIdentity.AccessToken.SetHandleAsInvalid();
            _logger.LogDebug("ReleaseSafehandleCallBack: Manually added Ref released");

        }
    }
}
