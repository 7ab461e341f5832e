/*
 * Reads service settings from the application configuration and the registry, and saves the chosen
 * cloud storage provider. Each setting property parses its value on every read, logs any parse
 * failure and falls back to a fixed default, so a missing or malformed setting never throws to the
 * caller. CacheExpired combines the shared lastUpdatedTime field with cacheDuration.
 * SaveCloudStorageUploaderConfig writes the provider name to the registry and then hands the
 * provider-specific fields to the matching StorageConfig source.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MeldaRix.Libraries;
using MeldaRix.Libraries.ConfigService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageCenter.StorageConfig.Configs;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Interfaces;
using LogLevel = MeldaRix.Libraries.StorageCenter.LogLevel;


namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic
{
    /// <summary>
    /// used to control updaing config to othe nodes
    /// </summary>
    public class ConfigServiceUtils
    {
        /// <summary>
        /// Shared timestamp that CacheExpired measures from; starting at DateTime.MinValue makes
        /// every check report expired until some caller sets it.
        /// </summary>
        internal static DateTime lastUpdatedTime = DateTime.MinValue;

        /// <summary>
        /// Return if request validatio needs to be done for config servie Requests
        /// </summary>
        public static Boolean ValidateRequests
        {
            // Validation stays on unless the ValidateRequests setting parses to exactly 0; a
            // missing key makes Trim throw, which is logged and leaves the default true.
            get
            {
                Boolean r = true;
                try
                {

                    // For example "0" or " 0 " gives false and "1" gives true, while "off" fails
                    // to parse, is logged and gives true.
                    if (int.Parse(System.Configuration.ConfigurationManager.AppSettings["ValidateRequests"].Trim()) == 0)
                        r = false;
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, String.Format("ConfigService.Utils::ValidateRequests Exception: ({0}) {1}", ex.Message, ex.StackTrace));
                }

                return r;
            }
        }

        /// <summary>
        /// returns Cache duration for Configservice
        /// </summary>
        internal static int cacheDuration
        {
            get
            {
                // The value is in milliseconds: the default 30 * 1000 is 30 seconds, and a
                // cacheTimeOut of 60000 gives one minute. A missing or non-numeric setting is
                // logged and keeps the default.
                int r = 30 * 1000;
                try
                {
                    r = int.Parse(System.Configuration.ConfigurationManager.AppSettings["cacheTimeOut"].Trim());

                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, String.Format("ConfigService.Utils::cacheDuration Exception: ({0}) {1}", ex.Message, ex.StackTrace));
                }

                return r;
            }
        }

        /// <summary>
        /// Indicates whether the cache has expired
        /// </summary>
        /// <returns></returns>
        internal static bool CacheExpired()
        {

            // Reads cacheDuration on each call. With the default 30000 ms and lastUpdatedTime at
            // 10:00:00, the cache counts as expired from just after 10:00:30.
            return DateTime.Now > lastUpdatedTime.AddMilliseconds(cacheDuration);
        }

        /// <summary>
        /// Returns true only when the config service is configured and the registry value
        /// isPrimaryConfigServer parses as true (bool.Parse ignores case). A missing value makes
        /// bool.Parse throw, which is logged and yields false.
        /// </summary>
        internal static bool IsPrimaryConfigServer()
        {
            bool retValue = false;
            try
            {
                if (ConfigServiceHelpers.IsCSConfigured())
                {
                    retValue = bool.Parse(OnPremise.getRegistryValue("isPrimaryConfigServer", null));
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, "Exception thrown. Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);
            }
            return retValue;
        }

        /// <summary>
        /// to hold status for updation
        /// </summary>
        public enum Status { Success, ItemNotFound, Failed, ErrorInRequest };

        #region Function to update config based on Provider

        /// <summary>
        /// Method to save cloud storage uploader configuration (azure, CD2 etc)
        /// </summary>
        /// <param name="config">cloud storage config to persist</param>
        /// <returns><c>true </c>if config is saved successfully, <c>false </c>otherwise</returns>
        public static bool SaveCloudStorageUploaderConfig(CloudStorageUploaderConfig config)
        {
            if (config == null)
            {
                // Nothing to save just return
                return true;
            }

            // Ensure we understand this provider
            StorageProviderType provider;
            // With no explicit provider, only an AzureEnabled value equal to "true" in any case
            // selects AZUREBLOB; anything else, including null, falls back to FILE.
            if (String.IsNullOrEmpty(config.StorageProvider))
            {
                // Determine which storage provider is enabled, support backward compat for Azure
                provider = (!String.IsNullOrEmpty(config.AzureEnabled) && config.AzureEnabled.Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase))
                    ? StorageProviderType.AZUREBLOB : StorageProviderType.FILE;
            }
            else if (!Enum.TryParse<StorageProviderType>(config.StorageProvider, out provider))
            {
                // Enum.TryParse here is case-sensitive, so the name must match a
                // StorageProviderType member exactly. An unknown name is logged and nothing is
                // written.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, String.Format("Provider '{0}' is not supported", config.StorageProvider));
                return false;
            }

            // Update the selected provider first
            bool result = OnPremise.setRegistryValue("StorageProvider", provider.ToString());
            // FILE has no provider-specific settings, so only the registry write decides its
            // result. For other providers the registry already holds the new provider name before
            // SaveConfig runs, and a false from SaveConfig does not undo it.
            if (result && provider != StorageProviderType.FILE)
            {
                // Save the provider specific configuration
                result = StorageConfig.GetSource(provider).SaveConfig(config);
            }

            return result;

        }

        #endregion

        /// <summary>
        /// Returns the configuration from the primary config server
        /// </summary>
        /// <returns></returns>
        private static StroageZoneConfig getConfigFromPrimary()
        {
            return ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.Primary, false, null, null, true);
        }

        /// <summary>
        /// Return Updation start timeout value
        /// </summary>
        internal static int updateConfigJobTimeOut
        {
            get
            {
                // The value is in milliseconds, with a default of 3000. An absent or empty setting
                // keeps the default without logging, while a non-numeric one is logged and then
                // the default is returned.
                int r = 3 * 1000; // 3seconds
                try
                {
                    string configTimeOutValue = System.Configuration.ConfigurationManager.AppSettings["UpdateConfigJobTimeOut"];
                    if (!string.IsNullOrEmpty(configTimeOutValue))
                    {
                        r = int.Parse(configTimeOutValue.Trim());
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, String.Format("ConfigService.Utils::updateConfigJobTimeOut Exception: ({0}) {1}", ex.Message, ex.StackTrace));
                }

                return r;
            }
        }

        internal static Task<bool> _updateConfigJob = null;
        private static object _updateConfigAsyncLock = new object();

        /// <summary>
        /// Does Update happend async after wait of this seconds
        /// </summary>
        internal static bool updateConfigAsync
        {
            get
            {
                // Defaults to true. A numeric setting means async when it is above zero ("1" is
                // true, "0" or "-1" is false). Otherwise bool.Parse is tried, so "False" gives
                // false and "yes" throws, is logged and leaves the default true.
                bool r = true; // default async
                try
                {
                    string retValue = System.Configuration.ConfigurationManager.AppSettings["UpdateConfigAsync"];
                    if (!string.IsNullOrEmpty(retValue))
                    {
                        retValue = retValue.Trim();
                        int intRet = 1;
                        if (int.TryParse(retValue, out intRet))
                            r = intRet > 0;
                        else
                            r = bool.Parse(retValue);

                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Configuration, String.Format("ConfigService.Utils::updateConfigAsync Exception: ({0}) {1}", ex.Message, ex.StackTrace));
                }

                return r;
            }
        }

        /// <summary>
        /// Used for testing purpoerose, makes the zone list empty during reads
        /// </summary>
        internal static bool DebugEmptyZoneList
        {
            get
            {
                bool r = false;
                try
                {
                    // Any failure to read or parse the registry value, including a missing one, is
                    // swallowed without logging and leaves false.
                    r = bool.Parse(OnPremise.getRegistryValue("DebugEmptyZoneList", null));
                }
                catch (Exception)
                {
                }


                // Logged at warning level on every read, whatever the value.
                LogManager.WriteLog1(LogLevel.Warning, LogMessageType.General, String.Format("ConfigService.Utils::DebugEmptyZoneList: {0}", r));
                return r;
            }
        }


    }
}
