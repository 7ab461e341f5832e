using System.Collections.Generic;
using System.Threading.Tasks;

using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant;

/// <summary>
/// Reads the tenant accounts of the zone and finds a user on one tenant's API.
/// </summary>
internal interface ITenantLookup
{
    Task<IEnumerable<Account>> GetTenantsAsync(string ownerApiBaseUrl);

    Task<User> FindUserAsync(string apiBaseUrl, string emailAddress);
}
