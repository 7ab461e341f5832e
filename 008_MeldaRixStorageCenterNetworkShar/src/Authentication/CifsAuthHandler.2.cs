/*
 * Authenticates connector requests through one of two schemes, chosen by the Scheme option. The
 * Cookie scheme needs either a Windows principal from the host or a principal restored from the
 * memory cache by the value of the CIFSConnector_AuthId cookie. It issues that cookie when it is
 * missing, keeps a reference on the Windows access token while the entry is cached, and releases
 * that reference on eviction. The ZoneHash scheme checks a signature carried in the last query
 * parameter and a recent UTC tick timestamp. The status code chosen during authentication is kept
 * in a field and written out by the challenge.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication;

public class CifsAuthHandler : AuthenticationHandler<CifsAuthSchemeOptions>
{
    private readonly IMemoryCache _cache;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    private string _errorReason = string.Empty;
    /// <summary>
    /// This is per-request handler state read by HandleChallengeAsync. Hash failures leave it at
    /// 401, and timestamp failures set it to 403.
    /// </summary>
    private HttpStatusCode _errorStatusCode = HttpStatusCode.Unauthorized;

    public CifsAuthHandler(
        IMemoryCache cache,
        IMeldaRixClientFactory meldaRixClientFactory,
        IOptionsMonitor<CifsAuthSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _meldaRixClientFactory = meldaRixClientFactory ??
                                  throw new ArgumentNullException(nameof(meldaRixClientFactory));
    }

    /// <summary>
    /// Builds the ticket according to the scheme. Cookie reuses Context.User, which the cookie flow
    /// may have replaced with the cached principal. ZoneHash gets a claimless identity whose
    /// authentication type is the scheme name, so it counts as authenticated without carrying any
    /// user.
    /// </summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {

        if (await Authenticate(Options.Scheme))
        {
            AuthenticationTicket ticket = null;
            switch (Options.Scheme)
            {
                case AuthenticationTypes.Cookie:
                    ticket = new AuthenticationTicket(Context.User, Options.Scheme);
                    break;
                case AuthenticationTypes.ZoneHash:
                    ticket = new AuthenticationTicket(new ClaimsPrincipal(
                        new ClaimsIdentity(new List<Claim>(), Options.Scheme)), Options.Scheme);
                    break;

            }

            return AuthenticateResult.Success(ticket);
        }

        return AuthenticateResult.Fail("CIFS auth failed");
    }

    /// <summary>
    /// Ignores the properties and writes the stored status and reason text. It then completes the
    /// response so that nothing later writes to it.
    /// </summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Context.Response.StatusCode = (int)_errorStatusCode;
        await Context.Response.WriteAsync(_errorReason);
        await Context.Response.CompleteAsync();
    }

    /// <summary>
    /// Dispatches on Options.Scheme. Any other scheme logs the full encoded URL and fails.
    /// </summary>
    private async Task<bool> Authenticate(string authType)
    {
        switch(Options.Scheme)
        {
            case AuthenticationTypes.Cookie:
                return await AuthenticateViaCookieAuthentication();

            case AuthenticationTypes.ZoneHash:
                return AuthenticateViaZoneAuthentication();

            default:
                string queryStr = Context.Request.GetEncodedUrl();
                Logger.LogError("Bad request: " + queryStr);
                return false;
        }

    }

    /// <summary>
    /// Order matters: the hash is checked first and fails with 401. The timestamp is then parsed
    /// and checked against the time window, and either failure gives 403. Both values come from the
    /// query string, and the timestamp is expressed in UTC ticks.
    /// </summary>
    private bool AuthenticateViaZoneAuthentication()
    {
        Logger.LogDebug("Enter");

        var queryCollection = Context.Request;
        string receivedHash = queryCollection.Query["h"].FirstOrDefault() ?? string.Empty;
        string uri = queryCollection.GetEncodedUrl();
        Logger.LogDebug("Uri: " + uri);
        if (!ValidateHash(uri, receivedHash))
        {
            _errorStatusCode = HttpStatusCode.Unauthorized;
            return false;
        }

        // A missing or non-numeric timestamp fails to parse.
        if (!long.TryParse(queryCollection.Query["timestamp"].FirstOrDefault(), out long writeTimeUtcTicks))
        {
            Logger.LogError("OnActionExecuting - Could not parse request timestamp");
            _errorStatusCode = HttpStatusCode.Forbidden;
            return false;
        }

        if (!ValidateTimestamp(writeTimeUtcTicks))
        {
            _errorStatusCode = HttpStatusCode.Forbidden;
            return false;
        }
        Logger.LogDebug("Exit");
        return true;
    }

    private async Task<bool> AuthenticateViaCookieAuthentication()
    {
        var sessionCookieKvp = Context.Request.Cookies[CifsConstants.AuthCookieName];
        // Without a Windows principal from the host, an existing auth cookie is the only way in.
        // With neither, the request fails at once.
        if (Context.User is not WindowsPrincipal && sessionCookieKvp.HasNoValue()) { return false; }
        SetCurrentPrincipalFromSessionCookie(sessionCookieKvp);

        Uri requestUri = new(Context.Request.GetEncodedUrl());
        // The endpoint must carry a CifsAuthorizeAttribute, because its PerformZuidLookup flag
        // drives the lookup below.
        var performZuidLookup = Context.GetEndpoint()!.Metadata.GetMetadata<CifsAuthorizeAttribute>()!.PerformZuidLookup;
        var direct = Context.Request.Query.FirstOrDefault(kvp => kvp.Key.Equals("direct", StringComparison.OrdinalIgnoreCase)).Value.FirstOrDefault() ?? string.Empty;

        // The zone user id is fetched only when three conditions hold: the endpoint asks for it,
        // the query lacks direct=true (in any letter case), and a control plane exists. Otherwise
        // it stays empty.
        var virtualUserId = performZuidLookup && !direct.Equals("true", StringComparison.OrdinalIgnoreCase) && OnPremise.HasControlPlane() ? await GetZoneUserIdAsync() : string.Empty;

        var principal = Context.User;

        if (sessionCookieKvp.HasNoValue())
        {
            // Starts a new session with a 32-character random id in a Secure, HttpOnly cookie
            // scoped to PathBase. SameSite None lets the cookie travel on cross-site requests,
            // which browsers accept only together with Secure.
            sessionCookieKvp = Utils.GetRandomString(32);
            CookieOptions cookieOptions = new()
            {
                Path = Context.Request.PathBase,
                Secure = true,
                HttpOnly = true,
                SameSite = SameSiteMode.None,
            };

            var ttl = V6Config.Get<NetworkShareConnectorOptions>().AuthCookieTTL.Hours;
            // A TTL that is not positive leaves Expires unset, which makes this a browser-session
            // cookie.
            if (ttl > 0)
            {
                cookieOptions.Expires = DateTime.Now.AddHours(ttl);
            }
            Context.Response.Cookies.Append(CifsConstants.AuthCookieName, sessionCookieKvp, cookieOptions);
        }

        // The cache key is the cookie value, so every request carrying the same cookie shares one
        // CifsSessionCookie.
        CifsSessionCookie? sessionCookie = _cache.Get<CifsSessionCookie>(sessionCookieKvp);
        if (sessionCookie == null)
        {
            // Only a Windows identity gets cached. Any other principal leaves sessionCookie null,
            // and the method then returns false.
            if (principal.Identity is WindowsIdentity winId)
            {
                bool refAdded = false;
                // Holds an extra reference on the token so the handle stays valid while the cached
                // principal uses it. ReleaseSafeHandleCallback drops this reference.
                winId.AccessToken.DangerousAddRef(ref refAdded);
                sessionCookie = new CifsSessionCookie()
                {
                    Principal = principal,
                    ZoneUserId = virtualUserId,
                    DangerousRefAdded = refAdded
                };
                // The 24-hour expiry is sliding, so each cache read of this key pushes eviction
                // further out. Eviction runs ReleaseSafeHandleCallback.
                var options = new MemoryCacheEntryOptions()
                {
                    SlidingExpiration = TimeSpan.FromHours(24),
                    Priority = CacheItemPriority.High,
                    PostEvictionCallbacks ={
                        new PostEvictionCallbackRegistration() {EvictionCallback = ReleaseSafeHandleCallback}
                    }
                };
                _cache.Set(sessionCookieKvp, sessionCookie, options);
            }
        }
        else if (sessionCookie.ZoneUserId.HasNoValue())
        {
            // May reach here, as HandleAuthenticateAsync seems to get invoked twice
            sessionCookie.ZoneUserId = virtualUserId;
        }

        // Another instance of HandleAuthenticateAsync method may have removed the SafeHandle reference from the cached sessionCookie object;
        // Has to reauth, may or may not succeed.
        if (sessionCookie?.DangerousRefAdded == true)
        {
            Logger.LogInformation($"Authenticated URL: {requestUri}");
            return true;
        }

        // Reached when no cached entry exists or its token reference is not held.
        return false;
    }

    // Following validate functions are added here instead of implmenting new Authorization(requirement) as authorization handler cannot block 
    // the requests. During the authentication we set flag to request failed authentication that we noticed. So, by the time the Authorization
    // handler is called we cannot determine the result of the authentication. 
    private bool ValidateHash(string uri, string hash)
    {
        // The hash must be the last query parameter. The signed text is everything before "&h=",
        // and any '&' after that point fails. For example, in ...?a=1&timestamp=9&h=X the
        // signature covers ...?a=1&timestamp=9. An empty hash, or "&h=" at index 0 or absent, also
        // fails.
        var baseUri = uri.IndexOf("&h=");
        if (baseUri <= 0 || hash.HasNoValue() || uri.IndexOf('&', baseUri + 3) >= 0)
        {
            Logger.LogError("ValidateHash - Query does not contain hash");
            return false;
        }

        // Recomputes the signature with the zone secret and requires an exact string match with
        // the received value.
        var actualHash = OnPremise.Sign(new Uri(uri[..baseUri]), OnPremise.GetZoneSecret());
        if (hash != actualHash)
        {
            Logger.LogError("ValidateHash - Unauthorized request. Hash doesn't match. Received hash: " + hash);
            return false;
        }

        return true;
    }

    private bool ValidateTimestamp(long timeTicks)
    {
        // The ticks are read as a DateTime and compared with UtcNow. Only the last
        // RequestExpiryTimeInSeconds up to now is accepted. For example, at 12:00:00 UTC the times
        // 11:58:00 through 12:00:00 pass, while 11:57:59 and 12:00:01 fail.
        DateTime timeOfUpload = new(timeTicks);
        DateTime currentTimeFromServer = DateTime.UtcNow;
        DateTime currentTimeWithModifiedSeconds =
            currentTimeFromServer.AddSeconds(-CifsConstants.RequestExpiryTimeInSeconds);

        if (timeOfUpload < currentTimeWithModifiedSeconds || timeOfUpload > currentTimeFromServer)
        {
            Logger.LogError($"ValidateTimestamp - Invalid request timestamp. " +
                $"Time of Request: {timeOfUpload:yyyy-MM-dd HH:mm:ss.fffffff}, " +
                $"Current time: {currentTimeFromServer:yyyy-MM-dd HH:mm:ss.fffffff}, "+
                $"Minimum Allowed Time: {currentTimeWithModifiedSeconds:yyyy-MM-dd HH:mm:ss.fffffff}");
            return false;
        }

        return true;
    }

    private void SetCurrentPrincipalFromSessionCookie(string? authId)
    {
        // User has been passed through another instance, retrieve the WindowsIdentity from cache and set it as the CurrentPrincipal
        if (authId.HasValue())
        {
            var idFromCache = _cache.Get<CifsSessionCookie>(authId);
            if (idFromCache != null)
            {
                var principal = idFromCache.Principal;
                // If the token reference is not held, it is taken again. The entry is then stored
                // anew so it registers a fresh eviction callback.
                if (!idFromCache.DangerousRefAdded)
                {
                    bool refAdded = false;
                    ((WindowsIdentity)principal.Identity!).AccessToken.DangerousAddRef(ref refAdded);
                    idFromCache.DangerousRefAdded = true;
                    var options = new MemoryCacheEntryOptions()
                    {
                        SlidingExpiration = TimeSpan.FromHours(24),
                        Priority = CacheItemPriority.High,
                        PostEvictionCallbacks ={
                            new PostEvictionCallbackRegistration() {EvictionCallback = ReleaseSafeHandleCallback}
                        }
                    };
                    _cache.Set(authId, idFromCache, options);
                }
                // Sets both the request user and the thread principal, so later code sees the
                // cached Windows user.
                Context.User = principal;
                Thread.CurrentPrincipal = principal;
            }
        }
    }

    private async Task<string> GetZoneUserIdAsync()
    {
        var virtualAccountId = string.Empty;
        // This reads the request cookie. On the request that first issues the cookie, nothing is
        // cached yet, so the factory receives an empty id.
        var authTokenKvP = Context.Request.Cookies[CifsConstants.AuthCookieName];
        if (authTokenKvP.HasValue())
        {
            var sessionCookie = _cache.Get<CifsSessionCookie>(authTokenKvP);
            if (sessionCookie is not null)
            {
                virtualAccountId = sessionCookie.ZoneUserId;
            }
        }

        // Passes the cached id, or an empty string, to the client factory. The client's
        // CustomAuthentication must be a ZoneAuthentication, and its UserId becomes the result.
        var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, virtualAccountId);

        virtualAccountId = ((ZoneAuthentication)sfClient.CustomAuthentication).UserId;

        // Publishes the id in Context.Items under ZoneUserIdKey for later stages of the same
        // request.
        Context.Items.Add(CifsConstants.ZoneUserIdKey, virtualAccountId);

        Logger.LogInformation("Zuid acquired: " + virtualAccountId);

        return virtualAccountId;
    }


    private void ReleaseSafeHandleCallback(object key, object? value, EvictionReason reason, object? state)
    {
        // Re-caching the same object under the same key must not release the token still in use.
        if (reason == EvictionReason.Replaced && _cache.TryGetValue(key, out object? current) && ReferenceEquals(current, value))
        {
            return;
        }

        // For every other eviction, releases the added reference only when the handle is still
        // open and a reference was recorded. It then marks the handle invalid.
        CifsSessionCookie cookie = (CifsSessionCookie)value!;
        WindowsIdentity windowsIdentity = (WindowsIdentity)(cookie.Principal.Identity!);

        if (!windowsIdentity.AccessToken.IsClosed && cookie.DangerousRefAdded)
        {
            windowsIdentity.AccessToken.DangerousRelease();
        }

        windowsIdentity.AccessToken.SetHandleAsInvalid();

        Logger.LogDebug("ReleaseSafehandleCallBack: Manually added Ref released");
    }

}
