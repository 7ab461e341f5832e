/*
 * Reads and writes Storage Center configuration on a config service over HTTP, signing each
 * request URL and caching fetched objects in a process-wide in-memory cache. Each getter follows
 * the same path: look up a cache key built from the config kind and csType, resolve the target URL
 * with GetConfigServiceUrl (the local ConfigServiceUrl or PrimaryConfigServiceUrl from
 * StorageCenterOptions), get a signer for that URL, append its hash as ?&h=, send a blocking GET
 * and deserialize the JSON body. Only non-null results are cached, so a failed fetch is retried on
 * the next call. Writers serialize an object to JSON and pass it to SetInfoUsingCS, which clears
 * the cache and POSTs to the primary by default. UpdateConfigUsingCS first writes selected fields
 * into the local writable StorageCenterOptions and only then pushes the whole object to the
 * service.
 */
using log4net;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Libraries.ConfigService;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// All members are static. The state shared between calls is the cache and the signer factory
    /// below, and the options are fetched through V6Config.Get on each use instead of being stored.
    /// </summary>
    public class ConfigServiceHelpers
    {
        /// <summary>
        /// Shared by every getter and writer in this class. Keys start with ConfigServiceHelpers_
        /// followed by the config kind and the csType name, and an entry is only added when a fetch
        /// returned a non-null object. SetInfoUsingCS and UpdateSCConfigRegistry call ClearAll on
        /// it before writing, so later reads go back to the service.
        /// </summary>
        private static readonly ICacheProvider ConfigServiceCache = InMemoryCacheProvider.Instance;
        /// <summary>
        /// One factory serves the whole process. Each request asks it for a signer that matches the
        /// resolved config service URL, and that signer's GetHash over the full request URL becomes
        /// the h query value.
        /// </summary>
        private static readonly IConfigServiceUrlSignerFactory _configServiceUrlSignerFactory = new ConfigServiceUrlSignerFactory();

        /// <summary>
        /// Message of the exception raised when the service answers 403 and the caller asked for
        /// passphrase checks. The catch blocks in GetConfigfromCS and GetAllConfigfromCS compare
        /// ex.Message with it to decide which exception to let escape.
        /// </summary>
        public const string updatePassExceptionString = "UpdatePassphrase";
        /// <summary>
        /// Message of the exception GetConfigfromCS throws when the config service is not
        /// configured or its URL is empty.
        /// </summary>
        public const string notConfiguredExceptionString = "Not Configured";
        /// <summary>
        /// Reads IsConfigured from the current StorageCenterOptions; most getters require it before
        /// they build any request.
        /// </summary>
        public static bool IsCSConfigured()
        {
            return V6Config.Get<StorageCenterOptions>().IsConfigured;
        }
        public static bool IsPrimaryConfigServer()
        {
            return V6Config.Get<StorageCenterOptions>().IsPrimary;
        }
        /// <summary>
        /// Returns the local ConfigServiceUrl setting, or an empty string when reading the options
        /// throws. The getters use it only as an is-set check; the URL they actually call comes
        /// from GetConfigServiceUrl.
        /// </summary>
        internal static string ConfigServiceUrl
        {
            get
            {
                string url = string.Empty;
                try
                {
                    url = V6Config.Get<StorageCenterOptions>().ConfigServiceUrl;
                    if (url.EndsWith("\\")) url += "\\";
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceUrl:: Error reading ConfigService url", Array.Empty<object>()));
                }
                return url;
            }
        }

        /// <summary>
        /// Only GetAllConfigfromCS applies this to its HttpClient; the other requests keep
        /// HttpClient's default timeout.
        /// </summary>
        private static TimeSpan RequestToPrimaryTimeout => V6Config.Get<ConfigurationServiceOptions>().RequestToPrimaryTimeout;

        /// <summary>
        /// Fetches the StorageCenterConfig from the local or the primary service. Unlike the other
        /// getters it throws an Exception with notConfiguredExceptionString when IsCSConfigured is
        /// false or ConfigServiceUrl is empty. It also rethrows the 403 passphrase exception when
        /// bcheckPassUpdate is true. Every other failure is logged and yields null.
        /// </summary>
        public static StorageCenterConfig GetConfigfromCS(ConfigServerType csType, bool bcheckPassUpdate = false, string passphrase = null, bool fromCache = true)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetConfigfromCS: {0}", csType));
            // The key is ConfigServiceHelpers_SCConfig_ followed by the csType name. Aliases share
            // a numeric value, and ToString depends only on that value, so every alias of a value
            // maps to the same key.
            string cacheKey = "ConfigServiceHelpers_SCConfig_" + csType.ToString();
            // With fromCache false the lookup is skipped, but a successful fetch below still
            // overwrites the cached entry.
            var cachedValue = GetCachedConfigUtil<StorageCenterConfig>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            HttpClient client = new HttpClient();
            StorageCenterConfig storageCenterConfig = null;
            if (IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                // csType picks the target: the local ConfigServiceUrl for the Localhost value and
                // PrimaryConfigServiceUrl for the other value. The check above only looked at the
                // local setting.
                var configServiceUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetConfigfromCS, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));

                // BaseAddress is set, but GetAsync is given an absolute URL, so the base does not
                // change where this request goes.
                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                //Storage Center Config Request
                var request = configServiceUrl + "api/StorageCenterConfig";
                // The hash covers the full URL without any query, so the h parameter is appended
                // only after hashing. An empty hash means no request is sent and null is returned.
                var hash = signer.GetHash(request, passphrase);
                if (!string.IsNullOrEmpty(hash))
                {
                    // Produces, for example, <base>api/StorageCenterConfig?&h=<hash>; the query
                    // starts with & directly after the ?.
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        // Blocks on the async call. Network errors and deserialization errors end
                        // up in the catch below.
                        HttpResponseMessage response = client.GetAsync(req).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            storageCenterConfig = response.Content.ReadAsAsync<StorageCenterConfig>().Result;
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && bcheckPassUpdate)
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Information, "ConfigServiceHelpers:: GetConfigfromCS ConfigService returned a 403, the passphrase has been updated on primary");
                            // Thrown inside the try, so it passes through the catch below and is
                            // rethrown there when its message equals updatePassExceptionString.
                            throw new UpdatePassphraseException(updatePassExceptionString);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetConfigfromCS:: Failed to get config from Primary. Exception: {0}", ex));
                        // Only the passphrase signal escapes. Any other failure is logged and
                        // swallowed, so the method returns null.
                        if (ex.Message == updatePassExceptionString)
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetAllConfigfromCS:: unable to sign {0}", request));
                }
            }
            else
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Information, "ConfigServiceHelpers::GetConfigfromCS: ConfigService Not Configured Or ConfigServiceUrl empty.");
                throw new Exception(notConfiguredExceptionString);
            }
            // Null results are never cached, so the next call with fromCache true contacts the
            // service again.
            if (storageCenterConfig != null)
            {
                ConfigServiceCache.Set(cacheKey, storageCenterConfig);
            }
            return storageCenterConfig;
        }

        /// <summary>
        /// Fetches ConnectorsConfig, from the primary by default. It checks only that
        /// ConfigServiceUrl is non-empty, not IsCSConfigured. Failures are logged and give null.
        /// </summary>
        public static ConnectorsConfig GetConnectorsConfigfromCS(ConfigServerType csType = ConfigServerType.PrimaryConfigServer, bool fromCache = true)
        {
            string cacheKey = "ConfigServiceHelpers_ConnectorsConfig_" + csType.ToString();
            var cachedValue = GetCachedConfigUtil<ConnectorsConfig>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            HttpClient client = new HttpClient();
            ConnectorsConfig connectorsConfig = null;
            if (!string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configServiceUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetConnectorsConfigfromCS, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));

                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                //Connectors Config Request
                var request = configServiceUrl + "api/ConnectorsConfig/GetConnectorsConfig";
                // Signs without a passphrase. An empty hash is logged and the method returns null.
                var hash = signer.GetHash(request, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            connectorsConfig = response.Content.ReadAsAsync<ConnectorsConfig>().Result;

                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception itself is not logged here; the method falls through and
                        // returns null.
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetConnectorsConfigfromCS:: Failed to get config from Primary");
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetConnectorsConfigfromCS:: unable to sign {0}", request));
                }
            }

            if (connectorsConfig != null)
            {
                ConfigServiceCache.Set(cacheKey, connectorsConfig);
            }
            return connectorsConfig;
        }


        /// <summary>
        /// Restricted-zone settings (SMTP for the proxy e-mail service). Null when the config service is not
        /// configured, cannot be signed for or does not answer.
        /// </summary>
        public static MeldaRix.Libraries.ConfigService.Models.RestrictedZonesConfig GetRestrictedZonesConfigfromCS(ConfigServerType csType = ConfigServerType.PrimaryConfigServer, bool fromCache = true)
        {
            // Cached under ConfigServiceHelpers_RestrictedZonesConfig_ plus the csType name,
            // through the shared signed-GET helper.
            return GetSignedConfigFromCS<MeldaRix.Libraries.ConfigService.Models.RestrictedZonesConfig>("RestrictedZonesConfig", "api/RestrictedZonesConfig", "GetRestrictedZonesConfigfromCS", csType, fromCache);
        }

        /// <summary>
        /// File preview/editing urls (owaUrl, wopiUrl) from the config service. Null when the config service is not
        /// configured, cannot be signed for or does not answer.
        /// </summary>
        public static FilePreviewsConfig GetFilePreviewsConfig(ConfigServerType csType = ConfigServerType.Localhost, bool fromCache = true)
        {
            // Unlike most getters, this one defaults to the local config service, so callers that
            // pass no csType read the preview urls locally.
            return GetSignedConfigFromCS<FilePreviewsConfig>("FilePreviewsConfig", "api/FilePreviewsConfig/GetFilePreviewsConfig", "GetFilePreviewsConfig", csType, fromCache);
        }

        /// <summary>
        /// The network-share (CIFS) connector settings from the config service. Null when the config service is not
        /// configured, cannot be signed for or does not answer.
        /// </summary>
        public static CIFSConfig GetCIFSConfigfromCS(ConfigServerType csType = ConfigServerType.PrimaryConfigServer, bool fromCache = true)
        {
            // The caller name is used only as the prefix of the log messages in
            // GetSignedConfigFromCS.
            return GetSignedConfigFromCS<CIFSConfig>("CIFSConfig", "api/CIFSConfig/GetCIFSConfig", "GetCIFSConfigfromCS", csType, fromCache);
        }

        /// <summary>
        /// The CIFS connector's encrypted key (TempData3), always asked of the service; empty on any failure.
        /// </summary>
        public static string GetCIFSEncryptionKey(ConfigServerType csType = ConfigServerType.PrimaryConfigServer)
        {
            // Passing fromCache false forces a request, and a successful answer also replaces the
            // cached CIFSConfig for that csType. A null config and a null TempData3 both become an
            // empty string.
            return GetCIFSConfigfromCS(csType, false)?.TempData3 ?? string.Empty;
        }

        /// <summary>
        /// GETs apiPath from the config service with the &amp;h= signature and caches the answer under cacheName and
        /// csType. Null when the config service is not configured, cannot be signed for or does not answer.
        /// </summary>
        private static T GetSignedConfigFromCS<T>(string cacheName, string apiPath, string caller, ConfigServerType csType, bool fromCache) where T : class
        {
            // Example: cacheName CIFSConfig gives ConfigServiceHelpers_CIFSConfig_ followed by the
            // csType name. The kind segment keeps config types that share a csType apart.
            string cacheKey = "ConfigServiceHelpers_" + cacheName + "_" + csType.ToString();
            var cachedValue = GetCachedConfigUtil<T>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            T config = null;
            if (IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configServiceUrl = GetConfigServiceUrl(csType);
                // Unlike the other getters, this one returns null when the resolved URL is empty
                // (for example when PrimaryConfigServiceUrl is unset), before any Uri is built.
                if (string.IsNullOrEmpty(configServiceUrl))
                {
                    return null;
                }
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                HttpClient client = new HttpClient();
                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // The URL is joined by plain concatenation: a base of <host>/ and apiPath
                // api/CIFSConfig/GetCIFSConfig give <host>/api/CIFSConfig/GetCIFSConfig.
                var request = configServiceUrl + apiPath;
                var hash = signer.GetHash(request, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            // ReadAsAsync deserializes the JSON body into T. A non-success status
                            // leaves config null without any log entry.
                            config = response.Content.ReadAsAsync<T>().Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("{0}:: Failed to get config. Exception: {1}", caller, ex));
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("{0}:: unable to sign {1}", caller, request));
                }
            }
            if (config != null)
            {
                // Stored under the key built above, so the next call with fromCache true returns
                // this object without a request.
                ConfigServiceCache.Set(cacheKey, config);
            }
            return config;
        }

        /// <summary>
        /// Fetches SharePointConfig with the same check, sign, GET and cache steps as the other
        /// getters, signing without a passphrase. Any failure gives null.
        /// </summary>
        public static SharePointConfig GetSharePointConfigfromCS(ConfigServerType csType = ConfigServerType.PrimaryConfigServer, bool fromCache = true)
        {
            string cacheKey = "ConfigServiceHelpers_SharePointConfig_" + csType.ToString();
            var cachedValue = GetCachedConfigUtil<SharePointConfig>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            HttpClient client = new HttpClient();
            SharePointConfig sharePointConfig = null;
            if (IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configServiceUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetSharePointConfigfromCS, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));
                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                //SharePoint Config Request
                var request = configServiceUrl + "api/SharePointConfig/GetSharePointConfig";
                var hash = signer.GetHash(request, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            sharePointConfig = response.Content.ReadAsAsync<SharePointConfig>().Result;

                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetSharePointConfigfromCS:: Failed to get config");
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetSharePointConfigfromCS:: unable to sign {0}", request));
                }
            }

            if (sharePointConfig != null)
            {
                ConfigServiceCache.Set(cacheKey, sharePointConfig);
            }
            return sharePointConfig;
        }

        /// <summary>
        /// Fetches CloudStorageUploaderConfig through the same check, sign, GET and cache steps,
        /// with no passphrase. Any failure gives null.
        /// </summary>
        public static CloudStorageUploaderConfig GetCloudStorageUploaderServiceConfig(ConfigServerType csType = ConfigServerType.PrimaryConfigServer, bool fromCache = true)
        {
            string cacheKey = "ConfigServiceHelpers_CloudStorageUploaderConfig_" + csType.ToString();
            var cachedValue = GetCachedConfigUtil<CloudStorageUploaderConfig>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            HttpClient client = new HttpClient();
            CloudStorageUploaderConfig cloudStorageUploaderConfig = null;
            if (IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configServiceUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetCloudStorageUploaderServiceConfig, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));
                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var request = configServiceUrl + "api/CloudStorageUploaderConfig/GetCloudStorageUploaderServiceConfig";
                var hash = signer.GetHash(request, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            cloudStorageUploaderConfig = response.Content.ReadAsAsync<CloudStorageUploaderConfig>().Result;

                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetSharePointConfigfromCS:: Failed to get config");
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetSharePointConfigfromCS:: unable to sign {0}", request));
                }
            }

            if (cloudStorageUploaderConfig != null)
            {
                ConfigServiceCache.Set(cacheKey, cloudStorageUploaderConfig);
            }
            return cloudStorageUploaderConfig;
        }

        /// <summary>
        /// Fetches the StorageZoneConfig, from the local service by default. When
        /// primaryConfigServieUrl is given, the request proceeds even if the local service is not
        /// configured, and that URL replaces PrimaryConfigServiceUrl as the target for the
        /// non-local csType. This is the only request that applies RequestToPrimaryTimeout.
        /// </summary>
        public static StorageZoneConfig GetAllConfigfromCS(ConfigServerType csType = ConfigServerType.Localhost, bool bcheckPassUpdate = false, string passPhrase = null, string primaryConfigServieUrl = null, bool fromCache = true)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetAllConfigfromCS: {0}", csType));
            string cacheKey = "ConfigServiceHelpers_AllCSConfig_" + csType.ToString();
            var cachedValue = GetCachedConfigUtil<StorageZoneConfig>(cacheKey, fromCache);
            if (cachedValue != null)
            {
                return cachedValue;
            }
            HttpClient client = new HttpClient();
            StorageZoneConfig storageZoneConfig = null;
            LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelper.GetAllConfigfromCS: ConfigServiceUrl:{0} primaryConfigServieUrl:{1}", ConfigServiceUrl, primaryConfigServieUrl));
            // Example: with IsCSConfigured false but primaryConfigServieUrl set, the code still
            // enters this branch. With csType Localhost the target is then the local
            // ConfigServiceUrl setting, not the override.
            if ((IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl)) || !string.IsNullOrEmpty(primaryConfigServieUrl))
            {
                var confPrimaryConfigServiceUrl = V6Config.Get<StorageCenterOptions>().PrimaryConfigServiceUrl;
                if (!string.IsNullOrEmpty(primaryConfigServieUrl))
                {
                    confPrimaryConfigServiceUrl = primaryConfigServieUrl;
                }
                // The URL is resolved inline rather than through GetConfigServiceUrl, so the
                // override above can take the place of the primary URL.
                string configServceUrl = (csType == ConfigServerType.Localhost) ? V6Config.Get<StorageCenterOptions>().ConfigServiceUrl : confPrimaryConfigServiceUrl;
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetAllConfigfromCS, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServceUrl));

                client.BaseAddress = new Uri(configServceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                client.Timeout = RequestToPrimaryTimeout;


                //Storage Zone Config Request
                var request = configServceUrl + "api/StroageZoneConfig";
                // passPhrase goes to the signer together with the URL, as in GetConfigfromCS.
                var hash = signer.GetHash(request, passPhrase);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            storageZoneConfig = response.Content.ReadAsAsync<StorageZoneConfig>().Result;
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden && bcheckPassUpdate)
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Information, "ConfigServiceHelpers:: GetConfigfromCS ConfigService returned a 403, the passphrase has been updated on primary");
                            // A plain Exception carrying updatePassExceptionString. It is caught
                            // just below and rethrown because its message matches.
                            throw new Exception(updatePassExceptionString);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetAllConfigfromCS:: Failed to get config");
                        // Only that message escapes. Other failures are logged and the method
                        // returns null.
                        if (ex.Message == updatePassExceptionString)
                        {
                            throw;
                        }
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetAllConfigfromCS:: unable to sign {0}", request));
                }
            }

            if (storageZoneConfig != null)
            {
                ConfigServiceCache.Set(cacheKey, storageZoneConfig);
            }
            return storageZoneConfig;
        }

        /// <summary>
        /// Writes the config locally first and only then sends it to the primary. If the local
        /// update fails, the service is not contacted and false is returned. Otherwise the result
        /// is that of SetInfoUsingCS.
        /// </summary>
        public static bool UpdateConfigUsingCS(StorageCenterConfig szcp)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "ConfigServiceHelpers.UpdateConfigUsingCS: Enter ");
            bool success = true;

            success = UpdateSCConfigRegistry(szcp);
            if (!success)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateConfigUsingCS: Failed to update StorageCentre registry configuration.", Array.Empty<object>()));
                return success;
            }

            // Serialized with indentation and sent as SCConfig, which SetInfoUsingCS posts to
            // api/StorageCenterConfig/ on the primary by default.
            string value = SafeJsonConverter.Serialize(szcp, Newtonsoft.Json.Formatting.Indented);
            success = SetInfoUsingCS(ConfigSrvInfoType.SCConfig, value);

            return success;
        }

        /// <summary>
        /// Copies a subset of StorageCenterConfig fields into the writable StorageCenterOptions.
        /// Returns false for a null config, a failed TryUpdate or any exception. Returns true
        /// otherwise, including when no field had a value and nothing was written.
        /// </summary>
        public static bool UpdateSCConfigRegistry(StorageCenterConfig szcp)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "ConfigServiceHelpers.UpdateSCConfigRegistry: Enter");
            var scOptions = V6Config.GetWritable<StorageCenterOptions>();
            var success = false;

            // The cache is cleared before the null check, so even a rejected call drops every
            // cached config.
            ConfigServiceCache.ClearAll();

            if (szcp == null)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateSCConfigRegistry: Invalid StorageCenter config object.", Array.Empty<object>()));
                return success;
            }

            try
            {
                // Each delegate sets one option. Only fields for which HasValue() is true are
                // added, so fields without a value keep their current stored values.
                var updateDelegates = new List<Func<StorageCenterOptions, CallResult>>();
                if (szcp.ZoneID.HasValue())
                    updateDelegates.Add(x => x.SetZoneId(szcp.ZoneID));
                if (szcp.MeldaRixUrl.HasValue())
                    updateDelegates.Add(x => x.SetMeldaRixUrl(szcp.MeldaRixUrl));
                if (szcp.TempData2.HasValue())
                    updateDelegates.Add(x => x.SetTempData2(szcp.TempData2.FromAesToDPAPI(scOptions.Value.TempData2)));
                if (szcp.StorageLocation.HasValue())
                    updateDelegates.Add(x => x.SetStorageLocation(szcp.StorageLocation));
                if (szcp.StorageTempData.HasValue())
                    updateDelegates.Add(x => x.SetStorageTempData(szcp.StorageTempData.FromAesToDPAPI(scOptions.Value.StorageTempData)));
                if (szcp.StorageUserName.HasValue())
                    updateDelegates.Add(x => x.SetStorageUserName(szcp.StorageUserName));
                // With an empty list TryUpdate is not called, and the method still reports
                // success.
                if (updateDelegates.Any() && !scOptions.TryUpdate(updateDelegates.ToArray()))
                {
                    return success;
                }

                success = true;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateSCConfigRegistry:Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                return success;
            }
            return success;
        }

        public static bool UpdateConnectorsConfigUsingCS(ConnectorsConfig szConnectors)
        {
            // Serialized with indentation and posted to the primary as ConnectorsConfig, which
            // maps to api/ConnectorsConfig. The result is that of SetInfoUsingCS.
            string value = SafeJsonConverter.Serialize(szConnectors, Newtonsoft.Json.Formatting.Indented);
            return SetInfoUsingCS(ConfigSrvInfoType.ConnectorsConfig, value);
        }

        public static bool UpdateSharePointConfigUsingCS(SharePointConfig szcp)
        {

            // Rejects null before any request. Otherwise the indented JSON is posted as
            // SharePointConfig, which goes to api/SharePointConfig/.
            if (szcp == null)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "ConfigServiceHelpers::UpdateCIFSConfigUsingCS: Failed to update StorageCentre registry configuration. SharePointConfig is null");
                return false;
            }
            string value = SafeJsonConverter.Serialize(szcp, Newtonsoft.Json.Formatting.Indented);
            return SetInfoUsingCS(ConfigSrvInfoType.SharePointConfig, value);
        }

        public static bool UpdateCIFSConfigUsingCS(CIFSConfig cifsConfig)
        {
            // Rejects null, then posts the JSON as CIFSConnectors, which SetInfoUsingCS maps to
            // api/CIFSConfig/.
            if (cifsConfig == null)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "ConfigServiceHelpers::UpdateCIFSConfigUsingCS: CIFSConfig is null");
                return false;
            }
            string value = SafeJsonConverter.Serialize(cifsConfig, Newtonsoft.Json.Formatting.Indented);
            return SetInfoUsingCS(ConfigSrvInfoType.CIFSConnectors, value);
        }

        public static bool UpdateCloudStorageUploaderConfigUsingCS(CloudStorageUploaderConfig cloudStorageUploaderServiceConfig)
        {
            // Posted as CloudStorageUploaderConfig to api/CloudStorageUploaderConfig on the
            // primary.
            string value = SafeJsonConverter.Serialize(cloudStorageUploaderServiceConfig, Newtonsoft.Json.Formatting.Indented);
            return SetInfoUsingCS(ConfigSrvInfoType.CloudStorageUploaderConfig, value);
        }
        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise str is decrypted with
        /// OnPremise.DecryptKeyAES, using the passphrase read by
        /// OnPremise.GetPassPhraseFromRegistry, and the plain text is passed through ProtectBase64.
        /// </summary>
        public static string GetEncodedString(string str)
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            var srcKey = OnPremise.GetPassPhraseFromRegistry();
            return OnPremise.DecryptKeyAES(str, srcKey, true).ProtectBase64();
        }

        /// <summary>
        /// Registers this host's queue SDK binding on the primary. All four binding fields,
        /// including OnPremise.Version, must be non-empty, or false is returned without a request.
        /// The binding is serialized to JSON, that text is wrapped with sStorageCenterID in a
        /// QueueServerInfo, and the wrapper is serialized again, so the posted object holds the
        /// binding as a JSON string.
        /// </summary>
        public static bool UpdateQueueServerBindingUsingCS(string sHostname, string sStorageCenterID, string sExtAddress, string sQSdkAddress)
        {
            bool bSuccess = true;
            QueueSdkBinding qs = new QueueSdkBinding();
            qs.version = OnPremise.Version;
            qs.externalAddress = sExtAddress;
            qs.hostname = sHostname;
            qs.queueSdkAddress = sQSdkAddress;

            if ((string.IsNullOrEmpty(qs.queueSdkAddress)) ||
                (string.IsNullOrEmpty(qs.hostname)) ||
                (string.IsNullOrEmpty(qs.externalAddress)) ||
                (string.IsNullOrEmpty(qs.version)))
            {
                bSuccess = false;
            }

            if (!bSuccess)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateQueueServerBindingUsingCS: Failed to update StorageCentre Queue registry configuration.", Array.Empty<object>()));
                return bSuccess;
            }

            if (bSuccess)
            {
                string value = SafeJsonConverter.Serialize(qs, Newtonsoft.Json.Formatting.Indented);

                QueueServerInfo qsi = new QueueServerInfo(sStorageCenterID, value);
                string qsivalue = SafeJsonConverter.Serialize(qsi, Newtonsoft.Json.Formatting.Indented);
                // sStorageCenterID also becomes the last path segment, as in
                // api/QueueServerInfo/<id>.
                bSuccess = SetInfoUsingCS(ConfigSrvInfoType.QueueServerInfo, qsivalue, sStorageCenterID);
            }
            return bSuccess;
        }

        /// <summary>
        /// Follows the same steps as UpdateQueueServerBindingUsingCS for the CIFS address: it
        /// checks four non-empty fields, wraps the binding JSON in a CIFSInfo and posts it to
        /// api/CIFSInfo/&lt;id&gt;.
        /// </summary>
        public static bool UpdateCIFSConnectorBindingUsingCS(string sHostname, string sStorageCenterID, string sExtAddress, string sCIFSAddress)
        {
            bool bSuccess = true;
            CIFSBinding cifsb = new CIFSBinding();
            cifsb.version = OnPremise.Version;
            cifsb.externalAddress = sExtAddress;
            cifsb.hostname = sHostname;
            cifsb.cifsAddress = sCIFSAddress;

            if ((string.IsNullOrEmpty(cifsb.cifsAddress)) ||
                (string.IsNullOrEmpty(cifsb.hostname)) ||
                (string.IsNullOrEmpty(cifsb.externalAddress)) ||
                (string.IsNullOrEmpty(cifsb.version)))
            {
                bSuccess = false;
            }

            if (!bSuccess)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateQueueServerBindingUsingCS: Failed to update StorageCentre Queue registry configuration.", Array.Empty<object>()));
                return bSuccess;
            }

            if (bSuccess)
            {
                string value = SafeJsonConverter.Serialize(cifsb, Newtonsoft.Json.Formatting.Indented);

                CIFSInfo qsi = new CIFSInfo(sStorageCenterID, value);
                string qsivalue = SafeJsonConverter.Serialize(qsi, Newtonsoft.Json.Formatting.Indented);
                bSuccess = SetInfoUsingCS(ConfigSrvInfoType.CIFSInfo, qsivalue, sStorageCenterID);
            }
            return bSuccess;
        }

        /// <summary>
        /// Follows the same steps for the SharePoint address: it wraps the binding JSON in a
        /// SharePointInfo and posts it to api/SharePointInfo/&lt;id&gt;.
        /// </summary>
        public static bool UpdateSPConnectorBindingUsingCS(string sHostname, string sStorageCenterID, string sExtAddress, string sSPAddress)
        {
            bool bSuccess = true;
            SharePointBinding spbinding = new SharePointBinding();
            spbinding.version = OnPremise.Version;
            spbinding.externalAddress = sExtAddress;
            spbinding.hostname = sHostname;
            spbinding.sharepointAddress = sSPAddress;

            if ((string.IsNullOrEmpty(spbinding.sharepointAddress)) ||
                (string.IsNullOrEmpty(spbinding.hostname)) ||
                (string.IsNullOrEmpty(spbinding.externalAddress)) ||
                (string.IsNullOrEmpty(spbinding.version)))
            {
                bSuccess = false;
            }

            if (!bSuccess)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ConfigServiceHelpers::UpdateQueueServerBindingUsingCS: Failed to update StorageCentre Queue registry configuration.", Array.Empty<object>()));
                return bSuccess;
            }

            if (bSuccess)
            {
                string value = SafeJsonConverter.Serialize(spbinding, Newtonsoft.Json.Formatting.Indented);

                SharePointInfo spb = new SharePointInfo(sStorageCenterID, value);
                string spivalue = SafeJsonConverter.Serialize(spb, Newtonsoft.Json.Formatting.Indented);
                bSuccess = SetInfoUsingCS(ConfigSrvInfoType.SharePointInfo, spivalue, sStorageCenterID);
            }
            return bSuccess;
        }

        /// <summary>
        /// Checks only the external address, host name and version. On a failed check it returns
        /// false without logging. The wrapped JSON is posted to api/StorageCenterInfo/&lt;id&gt;.
        /// </summary>
        public static bool UpdateStorageCenterBindingUsingCS(string sHostname, string sStorageCenterID, string sExtAddress)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "ConfigServiceHelpers.UpdateStorageCenterBindingUsingCS: Enter");
            bool bSuccess = true;
            StorageCenterBinding scb = new StorageCenterBinding();
            scb.version = OnPremise.Version;
            scb.externalAddress = sExtAddress;
            scb.hostname = sHostname;

            if ((string.IsNullOrEmpty(scb.externalAddress)) ||
                (string.IsNullOrEmpty(scb.hostname)) ||
                (string.IsNullOrEmpty(scb.version)))
            {
                bSuccess = false;
            }

            if (bSuccess)
            {
                string value = SafeJsonConverter.Serialize(scb, Newtonsoft.Json.Formatting.Indented);

                StorageCenterInfo qsi = new StorageCenterInfo(sStorageCenterID, value);
                string qsivalue = SafeJsonConverter.Serialize(qsi, Newtonsoft.Json.Formatting.Indented);
                bSuccess = SetInfoUsingCS(ConfigSrvInfoType.StorageCenterInfo, qsivalue, sStorageCenterID);
            }
            return bSuccess;
        }

        /// <summary>
        /// Posts jsonValue to the endpoint that csi selects, on the primary unless csType says
        /// otherwise. Returns false when the URL cannot be signed, when the post throws, or when
        /// the service answers with a non-success status.
        /// </summary>
        public static bool SetInfoUsingCS(ConfigSrvInfoType csi, string jsonValue, string sStorageCenterID = null, ConfigServerType csType = ConfigServerType.PrimaryConfigServer)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.SetInfoUsingCS: {0} {1}", csType, csi));
           
            bool bSuccess = true;

            // The cache is cleared before the post, so even a failed write drops every cached
            // config and the next reads refetch.
            ConfigServiceCache.ClearAll();
            HttpClient client = new HttpClient();

            // The URL is resolved without the IsCSConfigured or empty-URL checks the getters do.
            var configServiceUrl = GetConfigServiceUrl(csType);
            var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.SetInfoUsingCS, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));

            client.BaseAddress = new Uri(configServiceUrl);
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            string request = string.Empty;
            // Info types that describe one Storage Center (StorageCenterInfo, QueueServerInfo,
            // CIFSInfo, SharePointInfo) append sStorageCenterID; the rest post to a fixed path.
            // SharePointConfig and SharePointConnectors share api/SharePointConfig/, and
            // StorageCenters uses the StorageCenterInfo prefix without an id.
            switch (csi)
            {
                case ConfigSrvInfoType.SCConfig:
                    request = @"api/StorageCenterConfig/";
                    break;
                case ConfigSrvInfoType.SharePointConfig:
                    request = @"api/SharePointConfig/";
                    break;
                case ConfigSrvInfoType.StorageCenterInfo:
                    request = @"api/StorageCenterInfo/" + sStorageCenterID;
                    break;
                case ConfigSrvInfoType.QueueServerInfo:
                    request = @"api/QueueServerInfo/" + sStorageCenterID;
                    break;
                case ConfigSrvInfoType.CIFSInfo:
                    request = @"api/CIFSInfo/" + sStorageCenterID;
                    break;
                case ConfigSrvInfoType.SharePointInfo:
                    request = @"api/SharePointInfo/" + sStorageCenterID;
                    break;
                case ConfigSrvInfoType.StorageCenters:
                    request = @"api/StorageCenterInfo/";
                    break;
                case ConfigSrvInfoType.QueueServers:
                    request = @"api/QueueServerInfo/";
                    break;
                case ConfigSrvInfoType.StorageZoneConfig:
                    // The same path segment that GetAllConfigfromCS reads from.
                    request = @"api/StroageZoneConfig/";
                    break;
                case ConfigSrvInfoType.CIFSConnectors:
                    request = @"api/CIFSConfig/";
                    break;
                case ConfigSrvInfoType.SharePointConnectors:
                    request = @"api/SharePointConfig/";
                    break;
                case ConfigSrvInfoType.ConnectorsConfig:
                    request = @"api/ConnectorsConfig";
                    break;
                case ConfigSrvInfoType.CloudStorageUploaderConfig:
                    request = "api/CloudStorageUploaderConfig";
                    break;
                // Every ConfigSrvInfoType member has a case above. Any other numeric value leaves
                // request empty, and the post goes to the base URL itself.
                default:
                    break;
            }

            // The hash is computed over BaseAddress.ToString() plus the path, which is the same
            // text the query is appended to. For example, csi CIFSInfo and id 7 give
            // <base>api/CIFSInfo/7?&h=<hash>.
            string url = client.BaseAddress?.ToString() + request;
            var hash = signer.GetHash(url, null);
            if (!string.IsNullOrEmpty(hash))
            {
                var req = string.Format("{0}?&h={1}", url, hash);
                try
                {
                    // Create a JsonContent object with the content type set to "application/json"
                    System.Net.Http.Json.JsonContent content = System.Net.Http.Json.JsonContent.Create(jsonValue);
                    // JsonContent.Create serializes jsonValue as a JSON string literal, so the
                    // body is the already-serialized text, quoted and escaped as one string.
                    // LoadIntoBufferAsync serializes it into memory before PostAsync sends it.
                    content.LoadIntoBufferAsync().GetAwaiter().GetResult();
                    // Only the status code is checked; the response body is ignored.
                    if (!client.PostAsync(req, content).Result.IsSuccessStatusCode)
                    {
                        bSuccess = false;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("SetInfoUsingCS:: Failed to set config on Primary, Request {0}", req));
                    bSuccess = false;
                }
            }
            else
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Warning, string.Format("SetInfoUsingCS:: unable to sign {0}", url));
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units byte for byte, two bytes per char in memory order.
        /// For example, "AB" gives 4 bytes. A null str throws.
        /// </summary>
        internal static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Reads the same endpoint as GetSharePointConfigfromCS but bypasses the cache in both
        /// directions and returns only the answer's TempData4. When there is no answer, including
        /// when the service is not configured or the URL cannot be signed, it returns an empty
        /// string.
        /// </summary>
        public static string GetSharePointEncryptionKey(ConfigServerType csType = ConfigServerType.PrimaryConfigServer)
        {
            string secretkey = string.Empty;
            HttpClient client = new HttpClient();
            if (IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configServiceUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configServiceUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetSharePointEncryptionKey, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configServiceUrl));

                client.BaseAddress = new Uri(configServiceUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                //SharePoint Config Request
                var request = configServiceUrl + "api/SharePointConfig/GetSharePointConfig";
                var hash = signer.GetHash(request, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", request, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            var config = response.Content.ReadAsAsync<SharePointConfig>().Result;
                            if (config != null)
                                secretkey = config.TempData4;

                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetSharePointEncryptionKey:: Failed to get config");
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Warning, string.Format("GetSharePointEncryptionKey:: unable to sign {0}", request));
                }
            }
            return secretkey;
        }

        public static StorageCenterInfo GetStorageCenterInfo(string scId, ConfigServerType configServerType = ConfigServerType.PrimaryConfigServer)
        {
            return GetInfo<StorageCenterInfo>(scId, configServerType);
        }

        public static CIFSInfo GetCIFSInfo(string scId, ConfigServerType configServerType = ConfigServerType.PrimaryConfigServer)
        {
            return GetInfo<CIFSInfo>(scId, configServerType);
        }

        public static SharePointInfo GetSPInfo(string scId, ConfigServerType configServerType = ConfigServerType.PrimaryConfigServer)
        {
            return GetInfo<SharePointInfo>(scId, configServerType);
        }

        /// <summary>
        /// Only CIFSInfo, SharePointInfo and StorageCenterInfo map to a path segment. For any other
        /// T no request is sent and default(T) is returned. Results are not cached, and failures
        /// also give default(T).
        /// </summary>
        public static T GetInfo<T>(string scId, ConfigServerType csType = ConfigServerType.PrimaryConfigServer)
        {
            T result = default(T);

            HttpClient client = new HttpClient();

            string requestFormat = string.Empty;
            if (typeof(T) == typeof(CIFSInfo))
            {
                requestFormat = @"cifsinfo";
            }
            else if (typeof(T) == typeof(SharePointInfo))
            {
                requestFormat = @"sharepointinfo";
            }
            else if (typeof(T) == typeof(StorageCenterInfo))
            {
                requestFormat = @"storagecenterinfo";
            }

            if (!string.IsNullOrEmpty(requestFormat) && IsCSConfigured() && !string.IsNullOrEmpty(ConfigServiceUrl))
            {
                var configSrvUrl = GetConfigServiceUrl(csType);
                var signer = _configServiceUrlSignerFactory.GetConfigServiceUrlSigner(configSrvUrl);
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("ConfigServiceHelpers.GetInfo, Resolved ConfigService url signer: {0} for ConfigService url: {1}", signer.GetType(), configSrvUrl));

                client.BaseAddress = new Uri(configSrvUrl);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // Example: T CIFSInfo and scId abc give <base>api/cifsinfo/abc; scId is appended
                // as given.
                string ApiReq = configSrvUrl + string.Format(@"api/{0}/", requestFormat) + scId;
                var hash = signer.GetHash(ApiReq, null);
                if (!string.IsNullOrEmpty(hash))
                {
                    var req = string.Format("{0}?&h={1}", ApiReq, hash);
                    try
                    {
                        HttpResponseMessage response = client.GetAsync(req).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            result = response.Content.ReadAsAsync<T>().Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "GetInfo:: Failed to get config for " + requestFormat);
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetInfo:: unable to sign {0}", ApiReq));
                }
            }

            return result;
        }
        /// <summary>
        /// Returns null when fromCache is false, so callers fall through to a request. When it is
        /// true, the result is whatever the provider holds under the key, or null on a miss.
        /// </summary>
        private static T GetCachedConfigUtil<T>(string cacheKey, bool fromCache) where T : class
        {
            if (fromCache)
            {
                return ConfigServiceCache.Get<T>(cacheKey);
            }
            return null;
        }
        /// <summary>
        /// Any csType whose value equals Localhost picks the local ConfigServiceUrl. Every other
        /// value, not only PrimaryConfigServer, picks PrimaryConfigServiceUrl.
        /// </summary>
        private static string GetConfigServiceUrl(ConfigServerType csType)
        {
            return (csType == ConfigServerType.Localhost) ? V6Config.Get<StorageCenterOptions>().ConfigServiceUrl : V6Config.Get<StorageCenterOptions>().PrimaryConfigServiceUrl;
        }

        /// <summary>
        /// Only two distinct values exist, 0 and 1; all other names are aliases. A comparison such
        /// as csType == Localhost therefore holds for every alias of 0, and ToString gives the same
        /// name for all aliases of one value.
        /// </summary>
        public enum ConfigServerType
        {
            Localhost = 0,
            PrimaryConfigServer,
            // Names the config site (015/023) uses for the same two sources.
            Primary = PrimaryConfigServer,
            CSOnly = PrimaryConfigServer,
            Meldarix = PrimaryConfigServer,
            SQL = PrimaryConfigServer,
            SQLService = PrimaryConfigServer,
            RegistryOnly = Localhost,
            StorageCenterControlPanel = Localhost,
            // Names the proxy e-mail service (028) uses for the same two sources.
            LocalConfigServer = Localhost,
            RemoteConfigServer = PrimaryConfigServer,
            // The old WOPI site's (021) name for the local config service.
            OnPremises = Localhost,
            // The Documentum connector's (020) name for the primary.
            StorageZones = PrimaryConfigServer,
            // The SharePoint connector's (017) names.
            ConnectorConfigServer = PrimaryConfigServer,
            System = Localhost
        };

        /// <summary>
        /// Selects the endpoint in SetInfoUsingCS's switch. Values are numbered from 0 in
        /// declaration order.
        /// </summary>
        public enum ConfigSrvInfoType
        {
            StorageCenterInfo = 0,
            SCConfig,
            QueueServerInfo,
            CIFSInfo,
            SharePointInfo,
            StorageCenters,
            QueueServers,
            StorageZoneConfig,
            CIFSConnectors,
            SharePointConnectors,
            SharePointConfig,
            ConnectorsConfig,
            CloudStorageUploaderConfig,
        };
    }
}
