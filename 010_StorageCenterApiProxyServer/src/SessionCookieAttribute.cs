/*
 * A Web API action filter that ties each client to a cookie-borne auth ID and caches who that
 * client is. SessionCookieAttribute is only the cached value: a principal paired with a zone user
 * ID. Before each action, SetSessionCookieAttribute looks up the current zone user ID and, when
 * configured, checks it against an encrypted "root" query parameter. It then strips "root" from
 * the request URI and issues the ProxyService_AuthId cookie if the client has none. It also stores
 * a SessionCookieAttribute in the ASP.NET cache under that ID with a 24-hour sliding expiration.
 * ClearCachedAuth undoes this by expiring the cookie and dropping the cache entry.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;
using log4net;
using LogManager = log4net.LogManager;
using MeldaRix.Api.Client.Security.Authentication.Identity.Pki;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using System.Net.Http;

namespace StorageCenter.Api.Proxy.Server
{
    /// <summary>
    /// This is the value stored in the ASP.NET cache, keyed by the auth ID cookie value.
    /// </summary>
    public class SessionCookieAttribute
    {
        public IPrincipal Principal { get; set; }
        public string ZoneUserId { get; set; }

        public SessionCookieAttribute(IPrincipal principal, string zoneUserId)
        {
            Principal = principal;
            ZoneUserId = zoneUserId;
        }
    }

    public class SetSessionCookieAttribute : ActionFilterAttribute
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SetSessionCookieAttribute));
        /// <summary>
        /// ClearCachedAuth uses the same name, so its expiring cookie replaces the one set here.
        /// </summary>
        public const string AuthIdCookieName = "ProxyService_AuthId";

        public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            try
            {
                // This call runs before any check, so if it fails, the catch below turns the
                // failure into a 403.
                var currentZoneUserID = await ProxyBackendProcessing.GetZoneUserIdAsync();
                var principal = HttpContext.Current.User;

                var authIDCookie = HttpContext.Current.Request.Cookies[AuthIdCookieName];
                var authID = authIDCookie != null ? authIDCookie.Value : null;

                // This is a separate collection. Edits to it reach the request only when the URI
                // is rebuilt below.
                var queryParams = actionContext.Request.RequestUri.ParseQueryString();

                if (queryParams.AllKeys.Contains("root"))
                {
                    // When the check is turned off, "root" is still stripped, just not verified.
                    if (CheckZoneUserInRequest)
                    {
                        var remoteReference = GetRemoteReference(queryParams);
                        // An empty "root" gives a null reference, which never passes. The caller
                        // is then logged out and gets a 401.
                        if (!IsZoneUserAuthorized(remoteReference, currentZoneUserID))
                        {
                            // The auth cookie is expired and the cached entry dropped before
                            // throwing, so a rejected caller keeps no cached identity.
                            ClearCachedAuth(authID);
                            Log.ErrorFormat("OnActionExecutingAsync() Zone user check failed. Cached: {0}, Redirected by: {1}",
                                currentZoneUserID, remoteReference != null ? remoteReference.UserId : "(null)");
                            throw new ODataException(HttpStatusCode.Unauthorized, "Unauthorized zone user.");
                        }
                    }

                    // The rest of the query is re-serialized from the collection. That includes
                    // the "encParams" entry GetRemoteReference added while decoding.
                    queryParams.Remove("root");
                    var builder = new UriBuilder(actionContext.Request.RequestUri) {Query = queryParams.ToString()};
                    actionContext.Request.RequestUri = builder.Uri;
                }

                // A new ID is 32 hex digits (the "n" GUID format). The cookie is Secure and
                // HttpOnly and is scoped to the application path.
                if (authID == null)
                {
                    authID = (Guid.NewGuid()).ToString("n");
                    authIDCookie = new HttpCookie(AuthIdCookieName, authID)
                    {
                        Path = HttpContext.Current.Request.ApplicationPath,
                        Secure = true,
                        Value = authID,
                        HttpOnly = true 
                    };
                    HttpContext.Current.Response.SetCookie(authIDCookie);
                }

                // An entry is only added when none exists, so an existing entry keeps its first
                // principal and zone user ID. With sliding expiration, each access pushes the
                // 24-hour limit out again.
                if (HttpContext.Current.Cache[authID] == null)
                {
                    var sessionCookieAttribute = new SessionCookieAttribute(principal, currentZoneUserID);
                    HttpContext.Current.Cache.Add
                        (
                            authID,
                            sessionCookieAttribute,
                            null,
                            Cache.NoAbsoluteExpiration,
                            TimeSpan.FromHours(24), 
                            CacheItemPriority.High,
                            null
                        );
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("OnActionExecuting() exception: {0}", e);
                // ODataExceptions such as the 401 above pass through unchanged. Any other failure
                // becomes a 403 whose text ends with the original message.
                if (e is ODataException)
                    throw;  // Just re-throw to client
                throw new ODataException(HttpStatusCode.Forbidden, "Unauthorized. " + e.Message);
            }

            // The base filter runs only after the cookie and cache setup has succeeded.
            await base.OnActionExecutingAsync(actionContext, cancellationToken);
        }

        /// <summary>
        /// Retrieves the RemoteReference data from the Request query params, if present. Note that an
        /// empty RemoteReference result indicates that the root parameter was received in the Request
        /// but it was empty, in contrast to a null RemoteReference indicating that the root parameter
        /// was not received in the Request
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        private static RemoteReference GetRemoteReference(NameValueCollection queryParams)
        {
            RemoteReference remoteReference = null;

            if (queryParams != null)
            {
                var encRootItemString = queryParams.Get("root");

                if (!string.IsNullOrEmpty(encRootItemString))
                {
                    // This writes into the caller's collection, so "encParams" stays in the query
                    // string rebuilt by OnActionExecutingAsync.
                    queryParams.Set("encParams", encRootItemString);

                    var extraEncryption = false;
                    // TryParse only accepts a single character, so "s=t" turns extra encryption
                    // on, while "s=true" or a missing "s" leaves it off.
                    var validChar = char.TryParse(queryParams["s"], out char extractedChar);
                    if (validChar && extractedChar.Equals('t'))
                        extraEncryption = true;

                    var decryptedParams = Utils.GetDecryptedEncParamsString(queryParams, extraEncryption);

                    // The greedy pattern keeps everything before the last "&zsigz=":
                    // "a=1&zsigz=xyz" becomes "a=1". Without that marker, the whole decrypted
                    // string is used.
                    var pattern = "^(.*)&zsigz=";
                    var m = Regex.Match(decryptedParams, pattern, RegexOptions.Compiled);
                    if (m.Success && (m.Groups.Count == 2))
                        decryptedParams = m.Groups[1].Value;

                    remoteReference = RemoteReference.Decode(Uri.UnescapeDataString(decryptedParams));
                }
            }

            return remoteReference;
        }

        /// <summary>
        /// The user IDs are compared ignoring case, but the zone IDs must match exactly. A null
        /// reference is never authorized.
        /// </summary>
        private static bool IsZoneUserAuthorized(RemoteReference remoteReference, string zuid)
        {
            var isAuthorized = false;
            if (remoteReference != null)
            {
                isAuthorized = (
                    (string.Equals(remoteReference.UserId, zuid, StringComparison.OrdinalIgnoreCase))
                    && (string.Equals(remoteReference.ZoneId, OnPremise.GetZoneID()))
                );
            }

            return isAuthorized;
        }

        private static bool CheckZoneUserInRequest
        {
            // Any nonzero value of "enable-zone-user-check" turns the check on, and 0 turns it
            // off.
            get { return (Configuration.Get("enable-zone-user-check", 1) != 0); }
        }

        /// <summary>
        /// This does nothing outside a request. Otherwise it sends the auth cookie back dated ten
        /// days in the past, so the browser discards it.
        /// </summary>
        public static void ClearCachedAuth(string authid)
        {
            if (HttpContext.Current == null)
                return;
            HttpCookie authIDCookie = new HttpCookie(AuthIdCookieName, authid)
            {
                Path = HttpContext.Current.Request.ApplicationPath,
                Secure = true,
                Value = authid,
                Expires = DateTime.Now.AddDays(-10),
                HttpOnly = true,
            };
            // Any auth cookie already queued on this response, such as one just issued, is dropped
            // so that only the expiring one is sent.
            HttpContext.Current.Response.Cookies.Remove(AuthIdCookieName);
            HttpContext.Current.Response.SetCookie(authIDCookie);
            // A null or empty ID skips the cache removal, because the cache needs a key.
            if (!string.IsNullOrEmpty(authid))
            {
                HttpContext.Current.Cache.Remove(authid);
            }
        }
    }
}
