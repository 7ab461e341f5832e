/*
 * Reads WOPI settings from the application's appSettings, turning values into typed results with
 * fallback defaults, and lazily loads a few values from on-premise sources. The bot zone secret,
 * the file database path and the file previews config are fetched on first use and kept in static
 * fields that every caller shares, so later reads skip the lookup. Both url properties read
 * through FilePreviewConfig, so they share a single fetch.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using MeldaRix.Libraries.StorageCenter;
using FilePreviewsConfig = MeldaRix.StorageCenter.Common.Configuration.FilePreviewsConfig;

namespace MeldaRix.Storage.Wopi.Configuration
{
	public class WopiConfigProvider
	{
		public const string BotIdOnPrem = "*wopi-onprem";
		public const string BotIdOnPremSendNotifications = "*wopi-onprem-sendnotifications";
		private static string _BotZoneSecret;
		private static string _FileDBPath;
		private static FilePreviewsConfig _FilePreviewConfig;

		static WopiConfigProvider()
		{
			_BotZoneSecret = string.Empty;
			_FileDBPath = string.Empty;
			_FilePreviewConfig = null;
		}

		public static string Get(string key, string defaultValue = "")
		{
			// The default applies only when the key is missing; a key that is present with an
			// empty value returns empty text.
			return ConfigurationManager.AppSettings[key] ?? defaultValue;
		}

		public static T Get<T>(string key, T defaultValue)
		{
			var value = ConfigurationManager.AppSettings[key];
			// Empty or unconvertible values fall back to the default, e.g.
			// lockExpiryTimeInMins="abc" fails ChangeType to int and yields 30.
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			try
			{
				return (T)Convert.ChangeType(value, typeof(T));
			}
			catch
			{
				return defaultValue;
			}
		}

		public static T? GetNullable<T>(string key) where T : struct
		{
			var value = ConfigurationManager.AppSettings[key];
			if(string.IsNullOrEmpty(value))
			{
				return null;
			}

			try
			{
				// Uses the type's TypeDescriptor converter; for bool, "true" gives true, while
				// "yes" throws and becomes null, so null means unset or unreadable.
				return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(value);
			}
			catch
			{
				return null;
			}
		}

		public static string WhitelistedSubdomains
		{
			get
			{
				return Get("whitelistedSubdomains", "");
			}
		}

		public static string BotZoneSecret()
		{
			// Re-fetched whenever the cached value is null or empty, so an empty result is never
			// cached.
			if (string.IsNullOrEmpty(_BotZoneSecret))
			{
				_BotZoneSecret = OnPremise.GetZoneSecret();
			}
			return _BotZoneSecret;
		}

		public static string FileDBPath
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_FileDBPath))
				{
					// The registry value is joined with no separator, so "D:\Data\" gives
					// "D:\Data\ItemsTable"; the value's own trailing separator matters.
					_FileDBPath = OnPremise.getRegistryValue("StorageLocation") + "ItemsTable";
				}
				return _FileDBPath;
			}
		}

		public static int LockExpiryTimeInMins
		{
			get { return Get("lockExpiryTimeInMins", 30); }
		}

		public static string WopiAppUrl()
		{
			return FilePreviewConfig.owaUrl;
		}

		public static FilePreviewsConfig FilePreviewConfig
		{
			get
			{
				if (_FilePreviewConfig == null)
				{
					_FilePreviewConfig = ConfigServiceHelpers.GetFilePreviewsConfig(ConfigServiceHelpers.ConfigServerType.OnPremises);
				}
				return _FilePreviewConfig;
			}
		}

		public static string BotId
		{
			get { return BotIdOnPrem; }
		}

		public static string BotIdSendNotifications
		{
			get { return BotIdOnPremSendNotifications; }
		}

		public static int OfficeOnlineRequestExpiryTimeInMins
		{
			get { return Get("officeOnlineRequestExpiryTimeInMins", 5); }
		}

		public static bool? CoauthEnabled
		{
			get { return GetNullable<bool>("coauthEnabled"); }
		}

		public static bool? DownloadFileFromSC
		{
			get { return GetNullable<bool>("downloadFileFromSC"); }
		}

		public static string WopiServerUrl
		{
			get { return FilePreviewConfig.wopiUrl; }
		}

		public static int UnlockDelayInSeconds
		{
			get { return Get("unlockDelayInSeconds", 0); }
		}

		public static bool EnforceDateTimeForOOS
		{
			get { return Get("enforceDateTimeForOOS", true); }
		}

		public static int AccessTokenTTLInMinutes
		{
			get { return Get("accessTokenTTLInMinutes", 120); }
		}

		public static bool SignDownloadUrls
		{
			get { return Get("signDownloadUrls", false); }
		}

		public static int SignatureTTLInMinutes
		{
			get { return Get("signatureTTLInMinutes", 120); }
		}

		public static int DownloadUrlTTLInMinutes
		{
			get { return Get("downloadUrlTTLInMinutes", 120);  }
		}
	}
}
