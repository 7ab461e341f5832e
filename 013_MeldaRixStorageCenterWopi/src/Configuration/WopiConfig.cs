using Microsoft.Extensions.Options;
using MeldaRix.Libraries;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.IO;
using System.Linq;

namespace MeldaRix.StorageCenter.Wopi.Configuration
{
    public class WopiConfig : IWopiConfig
    {
        private readonly StorageCenterOptions _scOptions;
        private readonly WopiServerOptions _wopiOptions;
        private readonly Lazy<string> _botZoneSecret = new(() => Libraries.StorageCenter.OnPremise.GetZoneSecret());

        public WopiConfig(IOptionsSnapshot<StorageCenterOptions> scOptions, IOptionsSnapshot<WopiServerOptions> wopiOptions)
        {
            _scOptions = scOptions.Value;
            _wopiOptions = wopiOptions.Value;
        }

        public string GetBotZoneSecret()
        {
            return _botZoneSecret.Value;
        }

        public int OfficeOnlineRequestExpiryTimeInMins => _wopiOptions.OfficeOnlineRequestExpiryTimeInMinutes;

        public IConfig ToDomainConfig()
        {
            // Each call builds a fresh Config; a null ServerUri or OfficeOnlineServerUri gives a
            // null URL string through the null-conditional operator rather than an exception.
            return new Config()
            {
                TrustedDomains = _scOptions.GetTrustedTLDsList().ToArray(),
                StorageCenterUrl = _scOptions.StorageCenterUrl,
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
                BotZoneSecret = GetBotZoneSecret()
            };
        }
    }
}
