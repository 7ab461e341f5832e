using System.Linq;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Storage.Wopi.Configuration
{
	/// <summary>
	/// Exposes the app-settings-backed values of WopiConfigProvider through an instance so callers
	/// can depend on IWopiConfig instead of static members.
	/// </summary>
	public class WopiConfig : IWopiConfig
	{
		public string GetBotZoneSecret()
		{
			return WopiConfigProvider.BotZoneSecret();
		}

		public int DownloadUrlTTLInMinutes
		{
			get { return WopiConfigProvider.DownloadUrlTTLInMinutes; }
		}

		public bool SignDownloadUrls
		{
			get { return WopiConfigProvider.SignDownloadUrls; }
		}

		public int SignatureTTLInMinutes
		{
			get { return WopiConfigProvider.SignatureTTLInMinutes; }
		}

		public int OfficeOnlineRequestExpiryTimeInMins
		{
			get { return WopiConfigProvider.OfficeOnlineRequestExpiryTimeInMins; }
		}

		/// <summary>
		/// Builds a fresh Config on each call; controlPlane is accepted but not used here. The bot
		/// zone secret comes through GetBotZoneSecret, so it is fetched once and then cached. The
		/// trusted domains and the storage center's url come from the storage center's settings.
		/// </summary>
		public IConfig ToDomainConfig(string controlPlane = null)
		{
			var storageCenterOptions = V6Config.Get<StorageCenterOptions>();
			return new Config
			{
				TrustedDomains = storageCenterOptions.GetTrustedTLDsList().ToArray(),
				StorageCenterUrl = storageCenterOptions.StorageCenterUrl,
				DownloadUrlTTLInMinutes = DownloadUrlTTLInMinutes,
				SignDownloadUrls = SignDownloadUrls,
				SignatureTTLInMinutes = SignatureTTLInMinutes,
				LockExpiryTimeInMins = WopiConfigProvider.LockExpiryTimeInMins,
				CoauthEnabled = WopiConfigProvider.CoauthEnabled,
				FileDBPath = WopiConfigProvider.FileDBPath,
				WopiServerUrl = WopiConfigProvider.WopiServerUrl,
				UnlockDelayInSeconds = WopiConfigProvider.UnlockDelayInSeconds,
				BotId = WopiConfigProvider.BotId,
				BotZoneSecret = GetBotZoneSecret()
			};
		}

	}
}
