using System;
using System.IO;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.StorageCenter.Wopi.Configuration
{
    /// <summary>
    /// Value object provides a simple wrapper around Common.Configuration.StorageCenterOptions and 
    /// WopiOptions which allows the V2 service to retrieve needed WOPI configuration values.
    /// </summary>
    public class WopiConfig : IWopiConfig
    {
        #region Fields...

        readonly StorageCenterOptions _scOptions;
        readonly WopiServerOptions _wopiOptions;
        /// <summary>
        /// Runs only on the first read of Value, not at construction; in Lazy&lt;T&gt;'s default
        /// thread-safe mode, a factory exception is cached and rethrown on later reads.
        /// </summary>
        readonly Lazy<string> _botZoneSecret = new(() => MeldaRix.Libraries.StorageCenter.OnPremise.GetZoneSecret());

        #endregion

        #region Constructors...

        public WopiConfig(
            IOptionsSnapshot<StorageCenterOptions> scOptions,
            IOptionsSnapshot<WopiServerOptions> wopiOptions)
        {
            // Value is taken once here, so later configuration reloads do not reach this instance.
            _scOptions = scOptions.Value;
            _wopiOptions = wopiOptions.Value;
        }

        #endregion

        #region Methods...

        public string GetBotZoneSecret() => _botZoneSecret.Value;

        #endregion

        #region Properties...

        public int OfficeOnlineRequestExpiryTimeInMins => _wopiOptions.OfficeOnlineRequestExpiryTimeInMinutes;

        #endregion

        public IConfig ToDomainConfig()
        {
            // FileDBPath appends "ItemsTable" to the storage location, e.g. "D:\Store" gives
            // "D:\Store\ItemsTable" on Windows. Unset server URIs become null URLs. Reading
            // BotZoneSecret triggers the lazy secret fetch.
            return new Config
            {
                DownloadUrlTTLInMinutes = _wopiOptions.DownloadUrlTTLInMinutes,
                SignDownloadUrls = _wopiOptions.SignDownloadUrls,
                SignatureTTLInMinutes = _wopiOptions.SignatureTTLInMinutes,
                LockExpiryTimeInMins = _wopiOptions.LockExpiryTimeInMinutes,
                CoauthEnabled = _wopiOptions.CoAuthEnabled,
                FileDBPath = Path.Combine(_scOptions.StorageLocation, "ItemsTable"),
                WopiServerUrl = _wopiOptions.ServerUri?.ToString(),
                OwaServerUrl = _wopiOptions.OfficeOnlineServerUri?.ToString(),
                UnlockDelayInSeconds = _wopiOptions.UnlockDelayInSeconds,
                BotId = Constants.ApiConstants.BotId,
                BotZoneSecret = GetBotZoneSecret(),
            };
        }
    }

    public interface IWopiConfig
    {
        string GetBotZoneSecret();
        int OfficeOnlineRequestExpiryTimeInMins { get; }
        IConfig ToDomainConfig();
    }
}
