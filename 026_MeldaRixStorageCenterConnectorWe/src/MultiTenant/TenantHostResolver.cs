/*
 * Finds the one MeldaRix account host on which the current Windows user's email, read from Active
 * Directory, matches a user that is not deleted, and caches the result per user name. A resolve
 * first reads the per-user failure and binding entries. It then builds or reuses the cached host
 * list: the owner's v3 API base URL plus a validated host for each tenant that is not cancelled.
 * It looks the email up on every host in parallel and binds the user only when exactly one host
 * matches. No match or several matches are cached as failures and raise 403; configuration and
 * lookup errors raise 503 and are not cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using ODataException = MeldaRix.Api.Models.ODataException;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant
{
    /// <summary>
    /// Resolves which MeldaRix tenant host a Windows-authenticated user belongs to.
    /// </summary>
    public sealed class TenantHostResolver
    {
        internal const string NoEmailMessage = "Failed to get email address from Active Directory.";
        internal const string NoMatchMessage = "No MeldaRix user with your email address was found on this StorageZone's accounts.";
        internal const string AmbiguousMessage = "Your email address belongs to more than one MeldaRix account on this StorageZone. Contact your MeldaRix administrator.";
        internal const string LookupErrorMessage = "Unable to verify your MeldaRix account. Try again later.";

        /// <summary>
        /// BindingKey and FailureKey are prefixes joined to the Windows user name, while
        /// TenantHostsKey names a single entry shared by all users.
        /// </summary>
        private const string BindingKey = "MTBinding|";
        private const string FailureKey = "MTBindingFailure|";
        private const string TenantHostsKey = "MTTenantHosts";

        /// <summary>
        /// A binding is reused for 60 minutes, a cached failure is rethrown for 5 minutes, and the
        /// host list is rebuilt after 15 minutes.
        /// </summary>
        private static readonly TimeSpan BindingTimeToLive = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan FailureTimeToLive = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan TenantHostsTimeToLive = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Matches one DNS label of 1 to 63 lowercase letters, digits or hyphens that does not
        /// start or end with a hyphen: "acme" and "a-1" pass, "-acme" and "acme.eu" fail.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SubdomainLabel =
            new System.Text.RegularExpressions.Regex(
                "^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Built on the first read of Default. The email delegate returns null when the Active
        /// Directory lookup reports failure, and ResolveAsync turns that null into a 403 with
        /// NoEmailMessage.
        /// </summary>
        private static readonly Lazy<TenantHostResolver> DefaultInstance =
            new Lazy<TenantHostResolver>(() => new TenantHostResolver(
                CurrentWindowsUserName,
                userName => OnPremise.GetEmailIdFromADContext(out var email, userName) ? email : null,
                new MeldaRixTenantLookup(),
                new MeldaRixAuthService(),
                new MeldaRixAuthorityPolicy(),
                InMemoryCacheProvider.Instance));

        private readonly Func<string> _currentUserName;
        private readonly Func<string, string> _emailForUser;
        private readonly ITenantLookup _lookup;
        private readonly IMeldaRixAuthService _authService;
        private readonly MeldaRixAuthorityPolicy _authorityPolicy;
        private readonly ICacheProvider _cache;
        private readonly ILogger<TenantHostResolver> _logger = new SzcLogger<TenantHostResolver>();

        internal TenantHostResolver(
            Func<string> currentUserName,
            Func<string, string> emailForUser,
            ITenantLookup lookup,
            IMeldaRixAuthService authService,
            MeldaRixAuthorityPolicy authorityPolicy,
            ICacheProvider cache)
        {
            _currentUserName = currentUserName;
            _emailForUser = emailForUser;
            _lookup = lookup;
            _authService = authService;
            _authorityPolicy = authorityPolicy;
            _cache = cache;
        }

        public static TenantHostResolver Default => DefaultInstance.Value;

        /// <summary>Returned bindings are cache-owned and shared; callers must never mutate them.</summary>
        public TenantBinding ResolveForCurrentUser()
        {
            var userName = _currentUserName();
            // A cache hit returns or throws synchronously. On a miss, ResolveAsync runs on a
            // thread-pool thread and the caller blocks, so its continuations do not need the
            // blocked caller's context; GetResult rethrows the ODataException itself rather than
            // an AggregateException.
            return GetCached(userName) ?? Task.Run(() => ResolveAsync(userName)).GetAwaiter().GetResult();
        }

        public Task<TenantBinding> ResolveForCurrentUserAsync()
        {
            // No cache check is needed here, because ResolveAsync checks the cache first.
            return ResolveAsync(_currentUserName());
        }

        private TenantBinding GetCached(string userName)
        {
            // The failure entry is read before the binding, so a cached failure for a user name
            // wins over any binding under the same name.
            var failure = _cache.Get<string>(FailureKey + userName);
            if (failure != null)
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, failure);
            }

            return _cache.Get<TenantBinding>(BindingKey + userName);
        }

        private async Task<TenantBinding> ResolveAsync(string userName)
        {
            var cached = GetCached(userName);
            if (cached != null)
            {
                return cached;
            }

            var email = _emailForUser(userName);
            if (string.IsNullOrWhiteSpace(email))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, NoEmailMessage);
            }

            // This throws 503 before any user lookup when the owner URL or the tenant list cannot
            // be obtained.
            var hosts = await GetAccountHostsAsync();

            User[] results;
            try
            {
                // Task.WhenAll keeps results in the order of hosts, which the Zip below depends
                // on; a fault on any single host fails the whole resolution.
                results = await Task.WhenAll(hosts.Select(host => _lookup.FindUserAsync(host, email.Trim())));
            }
            catch (Exception ex)
            {
                // Lookup/transport failures are not cached, so a transient problem does not fail every later request.
                _logger.LogWarning(ex, "TenantHostResolver: user lookup failed on a zone account.");
                throw new ODataException(System.Net.HttpStatusCode.ServiceUnavailable, LookupErrorMessage);
            }

            // A user counts as a match only with a non-empty Id and IsDeleted not true, so a null
            // IsDeleted is treated as active.
            var matches = hosts.Zip(results, (host, user) => new { host, user })
                .Where(m => !string.IsNullOrEmpty(m.user?.Id) && m.user.IsDeleted != true)
                .ToList();

            _logger.LogInformation(string.Format("TenantHostResolver: accounts={0}, matches={1}", hosts.Count, matches.Count));

            // With hosts owner, acme and beta, a match on acme alone binds acme; matches on owner
            // and acme give AmbiguousMessage, which is cached and returned for five minutes.
            if (matches.Count != 1)
            {
                var message = matches.Count == 0 ? NoMatchMessage : AmbiguousMessage;
                _cache.Set(FailureKey + userName, message, FailureTimeToLive);
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, message);
            }

            var binding = new TenantBinding(matches[0].host, matches[0].user);
            // Later calls for this user name get this same instance from the cache until it
            // expires.
            _cache.Set(BindingKey + userName, binding, BindingTimeToLive);
            return binding;
        }

        private async Task<List<string>> GetAccountHostsAsync()
        {
            // The cached list instance itself is returned and shared by every caller.
            var cached = _cache.Get<List<string>>(TenantHostsKey);
            if (cached != null)
            {
                return cached;
            }

            string ownerHost;
            string appDomain;
            IEnumerable<Account> tenants;
            try
            {
                ownerHost = _authService.GetMeldaRixV3ApiBaseUrl(null);
                var currentHost = new Uri(_authService.GetMeldaRixUrl()).Host;
                // Everything after the first dot, e.g. "acme.meldarix.com" gives "meldarix.com".
                // A host with no dot gives IndexOf -1, so the whole host is kept.
                appDomain = currentHost.Substring(currentHost.IndexOf('.') + 1);
                tenants = await _lookup.GetTenantsAsync(ownerHost) ?? Enumerable.Empty<Account>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TenantHostResolver: configured MeldaRix URL or Zones/Tenants lookup failed.");
                throw new ODataException(System.Net.HttpStatusCode.ServiceUnavailable, LookupErrorMessage);
            }

            // The owner host is always first; hosts are compared case-insensitively, so a tenant
            // that resolves to an existing host adds nothing.
            var hosts = new List<string> { ownerHost };
            // Null tenants are skipped, and a null IsCancelled counts as active.
            foreach (var tenant in tenants.Where(tenant => tenant != null && tenant.IsCancelled != true))
            {
                // A failed/malformed/unapproved subdomain must fail the request; treating it as
                // an empty tenant could turn a transient zone-lookup problem into a false 403.
                var tenantHost = TryBuildTenantHost(tenant.Subdomain, appDomain);
                if (tenantHost == null)
                {
                    _logger.LogWarning("TenantHostResolver: skipping tenant account " + tenant.Id + "; subdomain is missing or not an approved MeldaRix host.");
                    throw new ODataException(System.Net.HttpStatusCode.ServiceUnavailable, LookupErrorMessage);
                }

                if (!hosts.Contains(tenantHost, StringComparer.OrdinalIgnoreCase))
                {
                    hosts.Add(tenantHost);
                }
            }

            // The list is cached only after every tenant has validated, because an invalid tenant
            // throws first and the next request rebuilds the list.
            _cache.Set(TenantHostsKey, hosts, TenantHostsTimeToLive);
            return hosts;
        }

        private string TryBuildTenantHost(string subdomain, string appDomain)
        {
            var label = subdomain?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(label) || !SubdomainLabel.IsMatch(label))
            {
                return null;
            }

            try
            {
                // GetLeftPart keeps only scheme, host and port of the policy's authority, and
                // "/sf/v3" is appended to it.
                return _authorityPolicy.GetApiAuthority("https://" + label + "." + appDomain)
                    .GetLeftPart(UriPartial.Authority) + "/sf/v3";
            }
            catch (ArgumentException)
            {
                // Not a host MeldaRixAuthorityPolicy trusts; same handling as a malformed subdomain.
                return null;
            }
        }

        private static string CurrentWindowsUserName()
        {
            // Uses the request's Windows identity when there is one, otherwise the identity
            // carried by the current ThreadedUploadGrant.
            return ResolveWindowsUserName(
                new HttpContextWrapper().User?.Identity as WindowsIdentity,
                ThreadedUploadGrant.Current);
        }

        internal static string ResolveWindowsUserName(WindowsIdentity requestIdentity, ThreadedUploadGrant grant)
        {
            // The request identity is used only when it is authenticated; otherwise the grant's
            // identity is tried. When neither is present and authenticated, the call fails with
            // 403. The returned Name becomes the cache key suffix.
            var identity = requestIdentity != null && requestIdentity.IsAuthenticated
                ? requestIdentity
                : grant?.Identity;

            if (identity == null || !identity.IsAuthenticated)
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Windows authentication is required.");
            }

            return identity.Name;
        }
    }
}
