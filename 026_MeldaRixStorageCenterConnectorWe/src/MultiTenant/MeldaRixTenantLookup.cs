/*
 * Queries the API for the zone's tenant accounts and for a user by e-mail address, building a new
 * zone-authenticated client for each call. Every client gets the zone id and secret, the
 * configured proxy and a timeout of 30000. It throws on any domain-change redirect rather than
 * following it. Tenants are read from the zone entity under the owner's base URL.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant;

/// <summary>
/// Default <see cref="ITenantLookup"/>: reads tenant accounts from the zone's
/// <c>Zones({id})/Tenants</c> entity set and looks up users by e-mail address.
/// </summary>
internal sealed class MeldaRixTenantLookup : ITenantLookup
{
    public async Task<IEnumerable<Account>> GetTenantsAsync(string ownerApiBaseUrl)
    {
        // The URL is the base plus "/Zones(" plus the escaped zone id plus ")"; for example, base
        // B with zone id z1 gives "B/Zones(z1)".
        var zonesUrl = ownerApiBaseUrl + "/Zones(" +
            System.Uri.EscapeDataString(V6Config.Get<StorageCenterOptions>().ZoneId) + ")";
        var client = CreateClient(ownerApiBaseUrl);
        var zone = await client.Zones.GetTenants(new System.Uri(zonesUrl)).ExecuteAsync()
            .ConfigureAwait(false);
        // A null zone result returns null, not an empty sequence.
        return zone?.Feed;
    }

    public async Task<User> FindUserAsync(string apiBaseUrl, string emailAddress)
    {
        var client = CreateClient(apiBaseUrl);
        try
        {
            return await client.Users.Get(emailAddress: emailAddress).ExecuteAsync()
                .ConfigureAwait(false);
        }
        catch (MeldaRix.Api.Client.Exceptions.ODataException ex)
            when (ex.Code == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 from the API means the user does not exist and returns null; any other error
            // propagates.
            return null;
        }
    }

    private static IInternalMeldaRixClient CreateClient(string apiBaseUrl)
    {
        new HmacSha256Provider();
        IInternalMeldaRixClient client;
        // Configuration and client construction run under one static lock, so only one client is
        // built at a time.
        lock (ClientLock)
        {
            var configuration = MeldaRix.Api.Client.Configuration.Default();
            configuration.ProxyConfiguration = OnPremise.GetProxyObject();
            configuration.HttpTimeout = 30000;
            client = new InternalMeldaRixClient(apiBaseUrl, configuration);
            client.CustomAuthentication = new ZoneAuthentication(
                V6Config.Get<StorageCenterOptions>().ZoneId,
                OnPremise.GetZoneSecret());
        }

        // Any redirect to another domain makes the request throw.
        client.AddChangeDomainHandler((request, redirection) => EventHandlerResponse.Throw);
        return client;
    }

    private static readonly object ClientLock = new object();
}
