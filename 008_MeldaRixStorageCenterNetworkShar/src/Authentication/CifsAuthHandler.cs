/*
 * Authenticates connector requests under whichever scheme Options.Scheme names. The cookie scheme
 * ties an authenticated Windows identity to a server-side session record, which the memory cache
 * holds under a random cookie key. The zone-hash scheme checks a signature over the request URL
 * plus a short-lived timestamp. On the cookie scheme, threaded-upload endpoints first take a
 * separate grant path that can accept requests without a Windows identity. Failure paths set
 * _errorStatusCode and _errorReason, which HandleChallengeAsync later writes out, and successful
 * cookie authentication leaves the session key, and optionally the zone user id, in
 * HttpContext.Items.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Web.Shared.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    public class CifsAuthHandler : AuthenticationHandler<CifsAuthSchemeOptions>
    {
        private readonly IMemoryCache _cache;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        /// <summary>
        /// Set by failing authentication paths and written as the challenge body; it stays empty
        /// unless a path sets a message.
        /// </summary>
        private string _errorReason = string.Empty;
        /// <summary>
        /// Defaults to 401; failure paths raise it to 403, 409 or 500 before the challenge runs.
        /// </summary>
        private HttpStatusCode _errorStatusCode = HttpStatusCode.Unauthorized;
        /// <summary>
        /// Private object key, so no string key in HttpContext.Items can collide with the validated
        /// session id stored under it.
        /// </summary>
        internal static readonly object ValidatedCookieKey = new();

        public CifsAuthHandler(IMemoryCache cache, IMeldaRixClientFactory meldaRixClientFactory, IOptionsMonitor<CifsAuthSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) : base(options, logger, encoder)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            bool isAuthenticated;
            ThreadedUploadGrant? threadedUploadGrant;
            // This branch applies only on the cookie scheme, and only for endpoints carrying
            // CifsThreadedUploadAttribute whose query has a "ut" parameter; every other request
            // falls through to normal scheme authentication.
            if (Options.Scheme == AuthenticationTypes.Cookie && Context.GetEndpoint()?.Metadata.GetMetadata<CifsThreadedUploadAttribute>() is { } uploadAttribute
                && Context.Request.Query.ContainsKey("ut"))
            {
                var windowsIdentity = Context.User.Identity as WindowsIdentity;
                isAuthenticated = ThreadedUploadGrant.IsAuthenticated(windowsIdentity);
                var authId = Context.Request.Cookies["CIFSConnector_AuthId"];
                var requestUri = new Uri(Context.Request.GetEncodedUrl());
                var grantAuthorization = ThreadedUploadGrant.Authorize(requestUri, uploadAttribute.Finish, windowsIdentity, authId, out threadedUploadGrant);
                // A grant may authorize a request with no Windows identity, but only if the
                // session cookie it presents maps to a cached session owned by the SID the grant
                // was issued to; a missing cookie or session makes the SIDs differ and downgrades
                // the result to Unavailable.
                if (grantAuthorization == ThreadedUploadAuthorization.Authorized && !isAuthenticated)
                {
                    var session = authId is not null ? _cache.Get<CifsSessionCookie>(authId) : null;
                    if (session?.OwnerSid != threadedUploadGrant?.OwnerSid)
                    {
                        grantAuthorization = ThreadedUploadAuthorization.Unavailable;
                    }
                }

                if (grantAuthorization != ThreadedUploadAuthorization.Authorized)
                {
                    Logger.LogWarning("Threaded upload authorization rejected: {Reason}.", grantAuthorization);
                    // A caller who is Windows-authenticated, or who sent no grant at all, gets 409
                    // with a restart message; other rejections keep the default 401.
                    if (isAuthenticated || grantAuthorization == ThreadedUploadAuthorization.Missing)
                    {
                        _errorStatusCode = HttpStatusCode.Conflict;
                        _errorReason = "Threaded upload authorization is unavailable. Start a new upload.";
                    }
                    return AuthenticateResult.Fail($"Invalid threaded upload authorization.");
                }

                // Downstream upload code reads the accepted grant back from Items under GrantKey.
                Context.Items[CifsThreadedUploadAttribute.GrantKey] = threadedUploadGrant;
                // Without a Windows identity, the ticket carries an empty claims identity typed
                // with the scheme name.
                return AuthenticateResult.Success(new AuthenticationTicket(isAuthenticated ? Context.User : new ClaimsPrincipal(new ClaimsIdentity(Options.Scheme)), Options.Scheme));
            }

            // The ticket matches the scheme: the Windows principal for cookies, an empty claims
            // identity for zone hash.
            if (await Authenticate(Options.Scheme))
            {
                AuthenticationTicket ticket = null;
                switch (Options.Scheme)
                {
                    case AuthenticationTypes.Cookie:
                        ticket = new(Context.User, Options.Scheme);
                        break;
                    case AuthenticationTypes.ZoneHash:
                        ticket = new AuthenticationTicket(new ClaimsPrincipal(
                                    new ClaimsIdentity(new List<Claim>(), Options.Scheme)),
                                    Options.Scheme);
                        break;
                }

                return AuthenticateResult.Success(ticket);
            }

            return AuthenticateResult.Fail("CIFS auth failed");
        }

        /// <summary>
        /// Writes whatever status and reason authentication left behind and completes the response,
        /// so no further middleware writes to it.
        /// </summary>
        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Context.Response.StatusCode = (int) _errorStatusCode;
            await Context.Response.WriteAsync(_errorReason);
            await Context.Response.CompleteAsync();
        }

        private async Task<bool> Authenticate(string authType)
        {
            switch (Options.Scheme)
            {
                case AuthenticationTypes.Cookie:
                    return await AuthenticateViaCookieAuthentication();

                case AuthenticationTypes.ZoneHash:
                    return AuthenticateViaZoneAuthentication();

                default:
                    Logger.LogError("Unsupported CIFS authentication scheme.");
                    return false;
            }
        }

        private bool AuthenticateViaZoneAuthentication()
        {
            Logger.LogDebug("Enter");

            var requestValues = Context.Request;

	        // The zone hash arrives as the "h" query value and must be the final parameter;
	        // ValidateHash enforces that.
	        var h = requestValues.Query["h"].FirstOrDefault();
            //Check if the uri stored the request hash
            var absoluteUri = requestValues.GetEncodedUrl();

            // A bad signature gives 401, while a missing, unparsable or out-of-window timestamp
            // gives 403; the signature is checked first.
            Logger.LogDebug("Validating zone authentication.");
            //Validate the Request
            if (!ValidateHash(absoluteUri, h))
            {
                _errorStatusCode = HttpStatusCode.Unauthorized;
                return false;
            }

            // Check the presence of and validate the timestamp of the request.
            if (!long.TryParse(requestValues.Query["timestamp"].FirstOrDefault(), out long ticks))
            {
                Logger.LogError("OnActionExecuting - Could not parse request timestamp");
                _errorStatusCode = HttpStatusCode.Forbidden;
                return false;
            }

            if (!ValidateTimestamp(ticks))
            {
                _errorStatusCode = HttpStatusCode.Forbidden;
                return false;
            }

            Logger.LogDebug("Exit");

            return true;
        }

        private async Task<bool> AuthenticateViaCookieAuthentication()
        {
            // Only an authenticated Windows identity with a SID qualifies; anything else returns
            // false without setting an error, leaving the default 401.
            if (Context.User?.Identity is WindowsIdentity { IsAuthenticated: true, User: { } user } identity)
            {
                var ownerSid = user.Value;
                // The fingerprint is taken from the live token and its authentication type on
                // every request. A cached session counts only if the fingerprint matches, so a
                // session is bound to the context it was issued under.
                string authContextFingerprint;
                try
                {
                    // ASP.NET invokes the authenticated scheme for each request; server-side state
                    // must never trust a client-provided Windows authentication type.
                    authContextFingerprint = ComputeAuthContextFingerprint(identity.Token, identity.AuthenticationType);
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
                {
                    Logger.LogError(exception, "Unable to validate Windows authentication context.");
                    _errorReason = "Windows authentication context could not be validated.";
                    _errorStatusCode = HttpStatusCode.InternalServerError;
                    return false;
                }

                // Same cookie name as CifsConstants.AuthCookieName.
                var authId = Context.Request.Cookies["CIFSConnector_AuthId"];

                CifsSessionCookie? cifsSessionCookie = null;
                if (authId.HasValue())
                {
                    var existingSession = _cache.Get<CifsSessionCookie>(authId);
                    if (existingSession != null)
                    {
                        // Reuse needs both SID and fingerprint to match. If the same user arrives
                        // under a different auth context, the old entry is evicted and a fresh one
                        // issued. If the entry belongs to another SID, it is left alone and not
                        // reused.
                        if (existingSession.OwnerSid == ownerSid
                            && existingSession.AuthContextFingerprint == authContextFingerprint)
                        {
                            cifsSessionCookie = existingSession;
                        }
                        else if (existingSession.OwnerSid == ownerSid)
                        {
                            _cache.Remove(authId);
                        }
                    }
                }

                if (cifsSessionCookie == null)
                {
                    // A new 32-character random key becomes both the cookie value and the cache
                    // key; the cookie holds no identity data itself.
                    authId = MeldaRix.Libraries.StorageCenter.Utils.GetRandomString(32);
                    cifsSessionCookie = new CifsSessionCookie
                    {
                        OwnerSid = ownerSid,
                        AuthContextFingerprint = authContextFingerprint
                    };

                    var authCookieTtl = V6Config.Get<NetworkShareConnectorOptions>().AuthCookieTTL;
                    var cookieOptions = new CookieOptions
                    {
                        Path = Context.Request.PathBase.HasValue ? Context.Request.PathBase.Value : "/",
                        Secure = true,
                        HttpOnly = true,
                        SameSite = SameSiteMode.None
                    };
                    // With a zero or negative TTL, no Expires is set, so the browser keeps the
                    // cookie only for its session; the cache lifetime is still derived from the
                    // same TTL.
                    if (authCookieTtl > TimeSpan.Zero)
                    {
                        cookieOptions.Expires = DateTimeOffset.UtcNow.Add(authCookieTtl);
                    }

                    Context.Response.Cookies.Append(CifsConstants.AuthCookieName, authId, cookieOptions);
                    _cache.Set(authId, cifsSessionCookie, new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = Common.Utilities.SessionCacheLifetimePolicy.GetLifetime(authCookieTtl),
                        Priority = CacheItemPriority.High
                    });
                }

                var authorizeAttribute = Context.GetEndpoint()?.Metadata.GetMetadata<CifsAuthorizeAttribute>();
                // The zone user id is looked up only when the endpoint's CifsAuthorizeAttribute
                // asks for it, the "direct" query value is not "true" (any case), and a control
                // plane exists.
                var performZuidLookup = authorizeAttribute?.PerformZuidLookup ?? false;

                // Determine request direction and ZUID
                var direct = Context.Request.Query.FirstOrDefault(kvp =>
                                 kvp.Key.Equals("direct", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault() ?? string.Empty;

                if (performZuidLookup && !direct.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) && this.HasControlPlane())
                {
                    await this.GetZoneUserIdAsync(cifsSessionCookie);
                }

                // Exposes the validated session key to later request handling.
                Context.Items[CifsAuthHandler.ValidatedCookieKey] = authId;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Virtual so a derived handler can substitute the control-plane check.
        /// </summary>
        protected virtual bool HasControlPlane()
        {
            return Libraries.StorageCenter.OnPremise.HasControlPlane();
        }

        /// <summary>
        /// Virtual so a derived handler can substitute fingerprint computation; the exceptions
        /// caught by the caller come from here.
        /// </summary>
        protected virtual string ComputeAuthContextFingerprint(IntPtr token, string authenticationType)
        {
            return WindowsAuthContextFingerprint.Compute(token, authenticationType);
        }

        private bool ValidateHash(string uri, string hash)
        {
            //Extract the presigned request
            var requestUri = uri.IndexOf("&h=", StringComparison.Ordinal);

            // Rejects a URL with no "&h=" (or one at index 0), an empty hash, or any '&' after the
            // hash value, which would mean parameters follow it unsigned.
            if ((requestUri <= 0) || hash.HasNoValue() || uri.IndexOf('&', requestUri + 3) >= 0)
            {
                Logger.LogError("ValidateHash - Query does not contain hash");
                return false;
            }

            //Add the ZoneSecret to the presigned request
            string hashString = Libraries.StorageCenter.OnPremise.Sign(new Uri(uri[..requestUri]), Libraries.StorageCenter.OnPremise.GetZoneSecret());

            var match = hash == hashString;
            if (!match)
            {
                Logger.LogError("ValidateHash - Unauthorized request. Hash doesn't match. " +
                                $"Received hash: {hash}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The timestamp is in DateTime ticks and is compared against the UTC clock. The allowed
        /// window is [now − 120 s, now]. With now at 12:00:00, 11:58:30 passes, while 11:57:59 and
        /// 12:00:01 fail.
        /// </summary>
        private bool ValidateTimestamp(long timeTicks)
        {
            // Allow requests made within the expiry window up to the current server time
            var requestTime = new DateTime(timeTicks);
            var serverTime = DateTime.UtcNow;
            var minAllowedTime = serverTime.AddSeconds(-CifsConstants.RequestExpiryTimeInSeconds);
            var maxAllowedTime = serverTime;

            if (requestTime < minAllowedTime || requestTime > maxAllowedTime) 
            {
                Logger.LogError($"ValidateTimestamp - Invalid request timestamp. " +
                    $"Time of Request: {requestTime:yyyy-MM-dd HH:mm:ss.fffffff}, " +
                    $"Current time: {serverTime:yyyy-MM-dd HH:mm:ss.fffffff}, " +
                    $"Minimum Allowed Time: {minAllowedTime:yyyy-MM-dd HH:mm:ss.fffffff}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks the client factory for a client seeded with the session's current zone user id,
        /// then stores the resolved id on the session and in Items under
        /// "CIFSConnector_ZoneUserId".
        /// </summary>
        private async Task GetZoneUserIdAsync(CifsSessionCookie session)
        {
            var client = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, session.ZoneUserId);
            session.ZoneUserId = (client.CustomAuthentication as ZoneAuthentication).UserId;
            Context.Items.Add("CIFSConnector_ZoneUserId", session.ZoneUserId);
            Logger.LogInformation("Zuid acquired: " + session.ZoneUserId);
        }
    }
}
