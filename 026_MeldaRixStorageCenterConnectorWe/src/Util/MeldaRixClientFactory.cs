using System;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using ODataException = MeldaRix.Api.Models.ODataException;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Security.Cryptography;
using SzcConfiguration = MeldaRix.Libraries.StorageCenter.Configuration;
using MeldaRix.Libraries.V6Compatibility;

using MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant;
using MeldaRix.StorageCenter.Common.Configuration;

using MeldaRix.StorageCenter.Web.Shared.Authentication;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util;

public class MeldaRixClientFactory : IMeldaRixClientFactory
{
    public async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false,
        string sfUserId = null)
    {
        var sfClientDetails = await GetMeldaRixClientDetailsAsync(useZoneUser, sfUserId);
        return sfClientDetails.Item1;
    }

    /// <summary>
    /// Without useZoneUser in multi-tenant mode, the tenant path is taken. With useZoneUser the
    /// result is a zone client with no user id and a null user. The user is returned only when it
    /// had to be looked up by e-mail.
    /// </summary>
    public async Task<(IInternalMeldaRixClient, User)> GetMeldaRixClientDetailsAsync(bool useZoneUser = false,
        string sfUserId = null)
    {
        if (!useZoneUser && SzcConfiguration.IsMultiTenant)
        {
            return await GetMultiTenantUserClientAsync(sfUserId);
        }

        string sfUserEmail = string.Empty;
        // With no user id supplied, the impersonated Windows account is mapped to an e-mail
        // address through Active Directory; failure returns 403.
        if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
        {
            string userName = null;
            _authService.RunImpersonated(() =>
            {
                // Read inside RunImpersonated so the name is the impersonated caller, not the
                // process account.
                userName = WindowsIdentity.GetCurrent().Name;
                _logger.LogDebug("GetMeldaRixClientAsync: Username acquired - " + userName);
            });
            // Gets the email address of the user we want to connect as from Active Directory
            if (!OnPremise.GetEmailIdFromADContext(out sfUserEmail, userName))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Failed to get email address from Active Directory.");
            }
        }

        // This first client only looks up the user by e-mail, and it rejects every redirect.
        IInternalMeldaRixClient sfClient = useZoneUser ? CreateZoneSFClient() : CreateSFClient();
        User sfUser = null;
        if (!useZoneUser)
        {
            if (string.IsNullOrEmpty(sfUserId))
            {
                // Gets the information about the user we want to connect as from MeldaRix
                sfUser = await sfClient.Users.Get(emailAddress: sfUserEmail).ExecuteAsync();
                sfUserId = sfUser.Id;
            }

            // A new client acts as the user: requests carry the user id on zone authentication,
            // and redirects pass through ProxyServiceCallback instead of being refused.
            sfClient = CreateClient(ConnectorUtils.GetSfApiUrl(), rejectRedirects: false);
            var authentication = sfClient.CustomAuthentication as ZoneAuthentication;
            authentication.UserId = sfUserId;
            sfClient.AddChangeDomainHandler(ProxyServiceCallback);
        }

        return (sfClient, sfUser);
    }

    /// <summary>
    /// Creates a client for API calls that require Admin access to MeldaRix.
    /// </summary>
    /// <returns>IInternalMeldaRixClient.</returns>
    public IInternalMeldaRixClient CreateSFClient()
    {
        return CreateClient(ConnectorUtils.GetSfApiUrl(), true);
    }

    /// <summary>
    /// Creates a client for API calls that require Zone admin access to MeldaRix.
    /// </summary>
    /// <returns>IInternalMeldaRixClient against the zone's API url.</returns>
    public IInternalMeldaRixClient CreateZoneSFClient()
    {
        return CreateClient(ConnectorUtils.GetZoneApiUrl(), true);
    }

    /// <summary>
    /// Multi-tenant branch of <see cref="GetMeldaRixClientDetailsAsync"/>: resolves the tenant and
    /// user for the current request and builds a client against the tenant's <c>ApiBaseUrl</c>.
    /// </summary>
    private async Task<(IInternalMeldaRixClient, User)> GetMultiTenantUserClientAsync(string sessionUserId)
    {
        var binding = await TenantHostResolver.Default.ResolveForCurrentUserAsync();
        var sfClient = CreateClient(binding.ApiBaseUrl, rejectRedirects: false);
        var authentication = sfClient.CustomAuthentication as ZoneAuthentication;
        authentication.UserId = binding.User.Id;
        sfClient.AddChangeDomainHandler(ProxyServiceCallback);
        // The user is returned only when no session user id was passed, matching the single-tenant
        // result.
        return (sfClient, string.IsNullOrEmpty(sessionUserId) ? binding.User : null);
    }

    /// <summary>
    /// Creates the client.
    /// </summary>
    /// <param name="apiUrl">The api url.</param>
    /// <param name="rejectRedirects">if set to <c>true</c> [reject redirects].</param>
    /// <returns>IInternalMeldaRixClient.</returns>
    private static IInternalMeldaRixClient CreateClient(string apiUrl, bool rejectRedirects = false)
    {
        // Every client is signed with the zone id and zone secret.
        var hmacProvider = new HmacSha256Provider();
        var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
        var secret = OnPremise.GetZoneSecret();
        IInternalMeldaRixClient sfClient;
        // Configuration and client construction run under one static lock shared by every factory
        // instance.
        lock (SpinLock)
        {
            var configuration = MeldaRix.Api.Client.Configuration.Default();
            configuration.ProxyConfiguration = OnPremise.GetProxyObject();
            sfClient = new InternalMeldaRixClient(apiUrl, configuration);
            sfClient.CustomAuthentication = new ZoneAuthentication(zoneId, secret);
        }

        if (rejectRedirects)
        {
            sfClient.AddChangeDomainHandler(RejectRedirectCallback);
        }

        return sfClient;
    }

    private readonly ILogger<MeldaRixClientFactory> _logger = new SzcLogger<MeldaRixClientFactory>();
    private readonly IAuthService _authService = new AuthService();

    private static readonly object SpinLock = new object();
    /// <summary>
    /// Redirects to a /ProxyService/ path (any case) fail with 403. Other targets must pass
    /// MeldaRixAuthorityPolicy or the request throws. A null URI is redirected as given.
    /// </summary>
    private static readonly ChangeDomainCallback ProxyServiceCallback = (requestMessage, redirection) =>
    {
        if (redirection.Uri != null &&
            redirection.Uri.AbsolutePath.StartsWith("/ProxyService/", StringComparison.OrdinalIgnoreCase))
        {
            throw new ODataException(HttpStatusCode.Forbidden,
                "Cannot share files from a connector if your Default Storage Zone is Restricted.");
        }

        if (redirection.Uri != null)
        {
            try
            {
                var policy = new MeldaRixAuthorityPolicy();
                policy.ValidateOutboundUri(redirection.Uri.AbsoluteUri);
            }
            catch (ArgumentException)
            {
                return EventHandlerResponse.Throw;
            }
        }

        return EventHandlerResponse.Redirect(redirection);
    };

    /// <summary>
    /// Rejects the redirect callback.
    /// </summary>
    private static readonly ChangeDomainCallback RejectRedirectCallback =
        (requestMessage, redirection) => EventHandlerResponse.Throw;
}
