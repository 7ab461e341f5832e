using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant;

/// <summary>
/// The effective user's resolved (tenant, user) pair.
/// </summary>
public sealed class TenantBinding
{
    /// <summary>
    /// Immutable pair; clients for User are built against ApiBaseUrl, the tenant's API root.
    /// </summary>
    public TenantBinding(string apiBaseUrl, User user)
    {
        ApiBaseUrl = apiBaseUrl;
        User = user;
    }

    public string ApiBaseUrl { get; }

    public User User { get; }
}
