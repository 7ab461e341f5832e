/*
 * Web API filters that tie each request to a per-user connector session and log failed requests.
 * SetSessionCookieAttribute runs before an action. Unless a threaded-upload grant is already in
 * HttpContext.Items, it reuses or creates a cached session keyed by a random cookie value and
 * bound to the caller's Windows SID and an auth-context fingerprint. It can also store Basic
 * credentials and a zone user id on that session. The validated credentials and the cookie value
 * go into HttpContext.Current.Items for later code in the same request.
 * SharePointExceptionLogFilterAttribute logs the exception, the request path and any JSON body,
 * then calls a common exception filter.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Security.Authentication.OAuth;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.Util;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.Common.Utilities;
using OnPremise = MeldaRix.Libraries.StorageCenter.OnPremise;

namespace SharePointConnector
{
    public class SetSessionCookieAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// Key in HttpContext.Items for the cookie value of the session validated in this request;
        /// because it is an object instance, no string key can collide with it.
        /// </summary>
        internal static readonly object ValidatedCookieKey = new object();
        private readonly bool _performZuidLookup;
        private static readonly ILogger<SetSessionCookieAttribute> _logger = new SzcLogger<SetSessionCookieAttribute>();

        /// <summary>
        /// The enable flag turns on the zone user id lookup in OnActionExecutingAsync; by default
        /// the filter only ensures a session exists.
        /// </summary>
        public SetSessionCookieAttribute(bool enable = false)
        {
            _performZuidLookup = enable;
        }

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            // In a non-standard threaded upload scenario, it's possible to validate the tokens at this point
            if (HttpContext.Current.Items[ThreadedUploadAuthorizeAttribute.GrantKey] != null)
                return;
            // The session is resolved even when the zone lookup is skipped, so a caller without an
            // authenticated Windows identity gets an ODataException here.
            SessionCookieAttribute session = GetOrCreateCurrentSession();

            // The zone lookup runs only when the filter was built with the flag, the query has no
            // direct=true (case-insensitive; a direct link needs no cloud client) and a control plane exists.
            if (_performZuidLookup && !actionContext.Request.GetQueryNameValuePairs().Any(nvp => "direct".Equals(nvp.Key, StringComparison.OrdinalIgnoreCase) && "true".Equals(nvp.Value, StringComparison.OrdinalIgnoreCase)) && OnPremise.HasControlPlane())
            {
                string zoneUserId = await ShareUtility.GetZoneUserIdAsync(actionContext.Request);
                // An empty lookup result leaves any zone user id already stored on a reused
                // session unchanged.
                if (!String.IsNullOrEmpty(zoneUserId))
                    session.ZoneUserId = zoneUserId;
            }

            await base.OnActionExecutingAsync(actionContext, cancellationToken);
        }




        public static SessionCookieAttribute GetOrCreateCurrentSession()
        {
            // Passes the real fingerprint function; the internal overload takes it as a delegate
            // so the computation can be swapped.
            return GetOrCreateCurrentSession(WindowsAuthContextFingerprint.Compute);
        }

        internal static SessionCookieAttribute GetOrCreateCurrentSession(
            Func<IntPtr, string, string> computeAuthContextFingerprint)
        {
            WindowsIdentity ownerIdentity = HttpContext.Current?.User?.Identity as WindowsIdentity;
            // Anonymous or non-Windows identities, or ones without a SID, are rejected with 401
            // before any cookie or cache access.
            if (ownerIdentity == null || !ownerIdentity.IsAuthenticated || ownerIdentity.User == null)
                throw new ODataException(HttpStatusCode.Unauthorized, "Authenticated Windows identity required.");

            string ownerSid = ownerIdentity.User.Value;
            string authContextFingerprint;
            try
            {
                // The fingerprint comes from the identity's token handle and authentication type.
                // Only the three listed exception types become a 500; any other exception
                // propagates unchanged.
                authContextFingerprint = computeAuthContextFingerprint(
                    ownerIdentity.Token,
                    ownerIdentity.AuthenticationType);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                || ex is InvalidOperationException
                || ex is ArgumentException)
            {
                _logger.LogError(ex, "Unable to validate Windows authentication context.");
                throw new ODataException(HttpStatusCode.InternalServerError, "Windows authentication context could not be validated.");
            }

            HttpRequest r = HttpContext.Current.Request;
            var cookie = r.Cookies["SPConnector_AuthId"];
            string cookieValue = cookie?.Value;

            // first, check if the session cookie already exists
            if (!string.IsNullOrEmpty(cookieValue))
            {
                SessionCookieAttribute s = HttpContext.Current.Cache[cookieValue] as SessionCookieAttribute;
                // A cached session is reused only when both the SID and the fingerprint match. If
                // the cache entry is missing, s is null and both branches are false, so a new
                // session is created.
                if (s?.OwnerSid == ownerSid && s.AuthContextFingerprint == authContextFingerprint)
                {
                    CacheBasicCredentials(s);
                    // If the credential cannot be built, control falls through and a new session
                    // and cookie are created; the old entry stays in the cache.
                    if (s.TryCreateNetworkCredential(out NetworkCredential validatedCredentials))
                    {
                        HttpContext.Current.Items["SPConnector.ValidatedCredentials"] = validatedCredentials;
                        HttpContext.Current.Items[ValidatedCookieKey] = cookieValue;
                        return s;
                    }
                }
                else if (s?.OwnerSid == ownerSid)
                {
                    // Same user but a different auth context: the stale entry is removed, which
                    // also fires RetireSession. An entry owned by a different SID is left alone.
                    HttpContext.Current.Cache.Remove(cookieValue);
                }
            }

            // next, create a new session and cache item, but only if a previously cached item with a generated
            // key is not found. there's an extremely lower chance that the key generation can match by accident.
            int configExpirationHours = Util.Configuration.AuthCookieExpirationHours;
            // The cookie lifetime in hours feeds both the cookie expiry and, through
            // SessionCacheLifetimePolicy, the cache expiry.
            TimeSpan cookieExpirationSpan = TimeSpan.FromHours(configExpirationHours);
            SessionCookieAttribute session;
            DateTime cacheExpirationDate;
            // Cache.Add returns null only when the key was free and the item was stored; if the
            // key exists it returns the existing item without replacing it, so the loop retries
            // with a new random key.
            do
            {
                cookieValue = MeldaRix.Libraries.StorageCenter.Utils.GetRandomString(32);
                cacheExpirationDate = DateTime.UtcNow.Add(SessionCacheLifetimePolicy.GetLifetime(cookieExpirationSpan));
                session = new SessionCookieAttribute(ownerSid, authContextFingerprint, string.Empty);
            } while (HttpContext.Current.Cache.Add(cookieValue, session, null, cacheExpirationDate, System.Web.Caching.Cache.NoSlidingExpiration,
                System.Web.Caching.CacheItemPriority.High, RetireSession) != null);

            // cache the credentials if it's appropriate for this session
            CacheBasicCredentials(session);

            // Credentials are cached first so that TryCreateNetworkCredential can use Basic
            // credentials from this request; failure becomes a 503.
            if (!session.TryCreateNetworkCredential(out NetworkCredential credentials))
            {
                throw new ODataException(HttpStatusCode.ServiceUnavailable, "Connector session expired during authentication.");
            }

            HttpContext.Current.Items["SPConnector.ValidatedCredentials"] = credentials;

            cookie = new HttpCookie("SPConnector_AuthId", cookieValue)
            {
                Path = r.ApplicationPath,  // added per security review findings
                Secure = true,  // per security team, always require SSL
                HttpOnly = true,  // per security team
                SameSite = SameSiteMode.None  // required to allow the cookie to be accessed by the sp client from another session
            };
            // With zero or negative hours the cookie gets no Expires and lasts only for the
            // browser session; with 8 it expires eight hours from now.
            if (configExpirationHours > 0)
            {
                cookie.Expires = DateTime.Now.AddHours(configExpirationHours);
            }

            HttpContext.Current.Response.SetCookie(cookie);
            HttpContext.Current.Items[ValidatedCookieKey] = cookieValue;

            return session;
        }

        /// <summary>
        /// Runs on reused and new sessions alike, so a Basic header sent on any request refreshes
        /// the stored credentials. It does nothing unless the CacheCredentials setting is exactly
        /// "1" and a non-empty Basic header parses.
        /// </summary>
        private static void CacheBasicCredentials(SessionCookieAttribute session)
        {
            // if the site is set to cache on-premise credentials, check the authorization header for user credentials
            if (SPOnPremise.ReadFromConfigFile("CacheCredentials") != "1")
                return;

            if (!AuthenticationHeaderValue.TryParse(HttpContext.Current.Request.Headers["Authorization"], out AuthenticationHeaderValue authorization)
                || !String.Equals(authorization.Scheme, "Basic", StringComparison.OrdinalIgnoreCase)
                || String.IsNullOrEmpty(authorization.Parameter))
            {
                return;
            }

            // the auth cookie should be updated with these credentials, if they exist
            string credentialsEncoded = authorization.Parameter;
            // Invalid base64 throws FormatException from Convert.
            string credentials = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(credentialsEncoded));
            int index = credentials.IndexOf(":");
            if (index < 0)
                throw new FormatException("Basic credentials must contain a username and password separator.");

            // The split is at the first colon, so "alice:pa:ss" yields username "alice" and
            // password "pa:ss".
            string username = credentials.Substring(0, index);
            var password = SPOnPremise.ToSecureString(credentials.Substring(index + 1));

            session.UpdateCachedCredentials(username, password);
        }
        /// <summary>
        /// Cache removal callback: whatever the removal reason (expiry, explicit Remove or
        /// eviction), the removed session is retired.
        /// </summary>
        private static void RetireSession(string key, object value, System.Web.Caching.CacheItemRemovedReason reason)
        {
            if (value is SessionCookieAttribute session)
                session.Retire();
        }
    }

    public class SharePointExceptionLogFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILogger<SharePointExceptionLogFilterAttribute> _logger = new SzcLogger<SharePointExceptionLogFilterAttribute>();

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            _logger.LogError(
                actionExecutedContext.Exception,
                "Request {Path}",
                actionExecutedContext.Request.RequestUri.AbsolutePath);

            var contentType = HttpContext.Current.Request.Headers["Content-Type"];
            // The match is ordinal and exact, so a value such as "application/json; charset=utf-8"
            // does not log the body.
            if (contentType != null && contentType.Equals("application/json"))
            {
                // The action has already read the body, so the stream is rewound to the start
                // before it is read and logged; Wait blocks until logging finishes.
                actionExecutedContext.Request.Content.ReadAsStreamAsync().ContinueWith((t) =>
                {
                    t.Result.Seek(0, System.IO.SeekOrigin.Begin);
                    var streamReader = new System.IO.StreamReader(t.Result).ReadToEnd();

                    _logger.LogError("Content: " + streamReader);
                }).Wait();
            }
            // Called only after logging, so the original exception and body are recorded before
            // the common filter handles the context.
            CommonExceptionFilter.CreateGenericInvalidPathException(actionExecutedContext);
        }
    }
}
