/*
 * Exposes the bot zone secret, Office Online request expiry, and conversion to a domain
 * configuration.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.StorageCenter.Wopi.Configuration
{
    public interface IWopiConfig
    {
        string GetBotZoneSecret();
        int OfficeOnlineRequestExpiryTimeInMins { get; }
        IConfig ToDomainConfig();
    }
}
