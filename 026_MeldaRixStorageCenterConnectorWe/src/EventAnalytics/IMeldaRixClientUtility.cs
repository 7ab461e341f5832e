/*
 * Declares a lookup that turns a user into the connector event user types reported for that user.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public interface IMeldaRixClientUtility
    {
        IEnumerable<SafeEnum<ConnectorEventUserType>> GetConnectorEventUserTypes(User sfUser);
    }
}
