/*
 * Bundles a connector event with the client and the client IP address that go with it.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class ConnectorEventDetails
    {
        public ConnectorEvent ConnectorEvent { get; set; }
        public IInternalMeldaRixClient ZoneAuthClient { get; set; }
        public string ClientIPAddress { get; set; }
    }
}
