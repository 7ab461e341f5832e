using System;
using System.Collections.Generic;
using System.IO;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Storage center settings as static properties, read from the V6 options on every access so
    /// a changed setting is seen without a restart. Parts derive from it to add their own.
    /// </summary>
    public class Configuration
    {
        protected Configuration()
        {
        }

        private static StorageCenterOptions Options => V6Config.Get<StorageCenterOptions>();

        public static bool UseAESEncryptionByDefault => Options.UseAESEncryptionByDefault;

        public static bool FipsOnly => Options.IsFIPSOnlyModeEnabled;

        /// <summary>
        /// The key shared by all storage center machines; stored DPAPI-protected when the shared
        /// encryption settings say the configuration is protected.
        /// </summary>
        public static string SharedEncryptionSecretKey
        {
            get
            {
                var shared = Options.SharedEncryption;
                if (shared == null || string.IsNullOrEmpty(shared.SecretKey))
                {
                    return string.Empty;
                }
                return shared.ProtectedConfig ? PlatformEncryption.UnprotectBase64(shared.SecretKey) : shared.SecretKey;
            }
        }

        /// <summary>
        /// Folder of the download token records, under the storage location; ends in a separator.
        /// </summary>
        public static string PermaTokensDir => Path.Combine(Options.StorageLocation ?? string.Empty, "permatokens") + Path.DirectorySeparatorChar;

        public static TimeSpan UrlTimeout => Options.UrlTimeout;

        public static bool ValidateRequests => Options.ValidateRequests;

        public static bool IsMultiTenant => Options.IsMultiTenant;

        public static bool QueueSDKRestricted => Options.QueueSDKRestricted;

        public static List<string> DomainControllers => Options.GetDomainControllers();

        public static string DownloadBlockedLogAPI => Options.DownloadBlockedLogAPI;

        public static string OverridableUploadEncParams => Options.OverridableUploadEncParams ?? string.Empty;

        public static string OriginClientIpRequestHeaderName => Options.GetOriginClientIpRequestHeaderName();

        public static string ClientHostIpRequestHeaderName => Options.GetClientHostIpRequestHeaderName();

        /// <summary>
        /// A plain setting by key: the application's appSettings on .NET Framework, the V6 configuration
        /// elsewhere; defaultValue when the key is absent.
        /// </summary>
        public static string Get(string key, string defaultValue = "")
        {
#if NETFRAMEWORK
            var value = System.Configuration.ConfigurationManager.AppSettings[key];
#else
            var value = (V6Config.ServiceProvider?.GetService(typeof(Microsoft.Extensions.Configuration.IConfiguration)) as Microsoft.Extensions.Configuration.IConfiguration)?[key];
#endif
            return value ?? defaultValue;
        }

        /// <summary>
        /// An integer setting; defaultValue when absent or not a number.
        /// </summary>
        public static int Get(string key, int defaultValue)
        {
            return int.TryParse(Get(key, string.Empty), out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Share signatures are checked unless the setting "validate-share-signatures" is "0".
        /// </summary>
        public static bool ValidateShareSignatures => Get("validate-share-signatures", 1) != 0;

        /// <summary>
        /// On only when the setting is exactly "1".
        /// </summary>
        public static bool EnableExtendedLogging => Get("enable-extended-logging") == "1";

        /// <summary>
        /// The log file prefix: the "logFile" setting, else the program's name in the common logs folder.
        /// </summary>
        public static string LogFile => Get("logFile", Path.Combine(CommonAppFolders.LogsFolder, (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "storagecenter") + "-"));
    }
}
