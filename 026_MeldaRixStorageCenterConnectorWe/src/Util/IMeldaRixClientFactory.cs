/*
 * Declares ways to get an API client: asynchronously, either as the zone user or for a given user
 * id, with or without the resolved user, or synchronously through CreateSFClient.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public interface IMeldaRixClientFactory
    {
        Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false, string sfUserId = null);

        Task<(IInternalMeldaRixClient, User)> GetMeldaRixClientDetailsAsync(bool useZoneUser = false, string sfUserId = null);

        IInternalMeldaRixClient CreateSFClient();
    }
}
