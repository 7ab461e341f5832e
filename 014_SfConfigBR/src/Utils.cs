using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.ConfigService;
using MeldaRix.Libraries.RegistryUtils;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;

namespace SfConfigBR
{
    /// <summary>
    /// The module's helpers: the zone from the MeldaRix API, the controller's registry values, and the
    /// zone configuration read from and written to a config service.
    /// </summary>
    public static class Utils
    {
        // The storage center key that OnPremise.getRegistryValue/setRegistryValue read and write.
        private const string StorageCenterRegistryKey = @"SOFTWARE\MeldaRix\StorageCenter";

        /// <summary>
        /// Signs in to the account at accountUrl with the user's name and password and reads the zone;
        /// null when the sign-in or the read fails.
        /// </summary>
        public static Zone GetZone(string accountUrl, string zoneId, string userName, string password)
        {
            try
            {
                var cookies = new CookieContainer();
                using (var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
                {
                    string baseUrl = accountUrl.TrimEnd('/') + "/";
                    var login = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["op"] = "login",
                        ["fmt"] = "json",
                        ["username"] = userName,
                        ["password"] = password
                    });
                    var auth = OnPremise.jsonParse<Dictionary<string, string>>(client.PostAsync(baseUrl + "getAuthID.aspx", login).Result.Content.ReadAsStringAsync().Result);
                    if (auth == null || !auth.TryGetValue("authid", out string authId) || string.IsNullOrEmpty(authId))
                    {
                        return null;
                    }
                    cookies.Add(new Uri(baseUrl), new Cookie("SFAPI_AuthId", authId));

                    HttpResponseMessage response = client.GetAsync(string.Format("{0}sf/v3/Zones({1})?zoneid={1}", baseUrl, Uri.EscapeDataString(zoneId))).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    return SafeJsonConverter.Deserialize<Zone>(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string getRegistryValue(string valueName)
        {
            return OnPremise.getRegistryValue(valueName, null);
        }

        public static string[] getRegistryValueNames()
        {
            return new RegistryUtil().GetAllValues(StorageCenterRegistryKey).Select(v => v.Key).ToArray();
        }

        /// <summary>
        /// The config service URL of a controller given as "servername", "serverip" or a URL, with or
        /// without its "/configservice/" path.
        /// </summary>
        public static string GetPrimaryCSUrl(string PrimaryController)
        {
            string sUrl = PrimaryController.Trim();
            StringBuilder sbr = new StringBuilder();

            if (sUrl.ToLower().StartsWith("http://") || sUrl.ToLower().StartsWith("https://"))
            {
                sbr.Append(sUrl);
            }
            else
            {
                sbr.AppendFormat("http://{0}", sUrl);
            }

            if (!sUrl.ToLower().EndsWith("/configservice") && !sUrl.ToLower().EndsWith("/configservice/"))
            {
                sbr.Append(sUrl.EndsWith("/") ? "configservice/" : "/configservice/");
            }
            else if (!sUrl.EndsWith("/"))
            {
                sbr.Append("/");
            }

            return sbr.ToString();
        }

        /// <summary>
        /// Keeps the passphrase (protected for this machine, as TempData1) and the storage center id.
        /// </summary>
        public static bool SavePassAndScid(string passphrase, string scid)
        {
            return OnPremise.setRegistryValue("TempData1", passphrase.ProtectBase64())
                && OnPremise.setRegistryValue("StorageCenterID", scid);
        }

        /// <summary>
        /// Writes the zone controller's settings to the registry. Secrets are kept protected for this
        /// machine; plainSecrets tells whether the given ones are plain text (a join) or encrypted with
        /// the passphrase (a restored backup).
        /// </summary>
        public static bool UpdateSCConfigRegistry(StorageCenterConfig config, string passphrase, string csUrl, bool plainSecrets)
        {
            if (config == null)
            {
                return false;
            }
            var values = new Dictionary<string, string>
            {
                ["ZoneID"] = config.ZoneID,
                ["MeldaRixUrl"] = config.MeldaRixUrl,
                ["StorageLocation"] = config.StorageLocation,
                ["StorageUserName"] = config.StorageUserName,
                ["StorageProvider"] = config.StorageProvider,
                ["CIFSEnabled"] = config.CIFSEnabled,
                ["SPEnabled"] = config.SPEnabled,
                ["ProxyServiceEnabled"] = config.ProxyServiceEnabled,
                ["PrimaryConfigServiceUrl"] = csUrl
            };
            values["StorageTempData"] = ProtectSecret(config.StorageTempData, passphrase, plainSecrets);
            values["TempData2"] = ProtectSecret(config.TempData2, passphrase, plainSecrets);

            foreach (var value in values.Where(v => v.Value != null))
            {
                if (!OnPremise.setRegistryValue(value.Key, value.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the cloud storage uploader settings to the registry, secrets protected for this machine.
        /// </summary>
        public static bool UpdateCloudStorageConfigRegistry(CloudStorageUploaderConfig config, string passphrase, bool plainSecrets)
        {
            var values = new Dictionary<string, string>
            {
                ["StorageProvider"] = config.StorageProvider,
                ["AzureAccountName"] = config.AzureAccountName,
                ["AzureContainerName"] = config.AzureContainerName,
                ["AzureEndpointSuffix"] = config.AzureEndpointSuffix,
                ["AzureSecretKey"] = ProtectSecret(config.AzureSecretKey, passphrase, plainSecrets),
                ["S3AccessKey"] = ProtectSecret(config.S3AccessKey, passphrase, plainSecrets),
                ["S3SecretKey"] = ProtectSecret(config.S3SecretKey, passphrase, plainSecrets),
                ["S3ContainerName"] = config.S3ContainerName,
                ["S3EndpointAddress"] = config.S3EndpointAddress,
                ["S3ForcePathStyle"] = config.S3ForcePathStyle
            };
            foreach (var value in values.Where(v => v.Value != null))
            {
                if (!OnPremise.setRegistryValue(value.Key, value.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A copy of the uploader settings with its keys encrypted with the passphrase, as the config
        /// service keeps them.
        /// </summary>
        public static CloudStorageUploaderConfig EncryptCloudStorageConfigValues(CloudStorageUploaderConfig config, string passphrase)
        {
            var encrypted = SafeJsonConverter.Deserialize<CloudStorageUploaderConfig>(SafeJsonConverter.Serialize(config));
            encrypted.AzureSecretKey = Encrypt(config.AzureSecretKey, passphrase);
            encrypted.S3AccessKey = Encrypt(config.S3AccessKey, passphrase);
            encrypted.S3SecretKey = Encrypt(config.S3SecretKey, passphrase);
            return encrypted;
        }

        /// <summary>
        /// Posts the whole zone configuration to the config service at csUrl, signed with the passphrase.
        /// </summary>
        public static bool UpdateSZConfigUsingCS(string csUrl, string passphrase, StorageZoneConfig config)
        {
            try
            {
                string url = csUrl + "api/StroageZoneConfig/";
                string hash = new ConfigServiceUrlSignerFactory().GetConfigServiceUrlSigner(csUrl).GetHash(url, passphrase);
                if (string.IsNullOrEmpty(hash))
                {
                    return false;
                }
                using (var client = new HttpClient())
                {
                    var content = System.Net.Http.Json.JsonContent.Create(SafeJsonConverter.Serialize(config));
                    content.LoadIntoBufferAsync().GetAwaiter().GetResult();
                    return client.PostAsync(string.Format("{0}?&h={1}", url, hash), content).Result.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("SfConfigBR.Utils::UpdateSZConfigUsingCS: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Keeps the zone's storage centers in the storage location, for the controllers sharing it.
        /// </summary>
        public static bool SaveConfig(string storageLocation, bool isProxy, List<StorageCenterInfo> storageCenters)
        {
            try
            {
                var saved = new Dictionary<string, object>
                {
                    ["ProxyServiceEnabled"] = isProxy.ToString().ToLower(),
                    ["storageCenters"] = storageCenters ?? new List<StorageCenterInfo>()
                };
                System.IO.File.WriteAllText(Path.Combine(storageLocation, "storagecenters.json"), SafeJsonConverter.Serialize(saved));
                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("SfConfigBR.Utils::SaveConfig: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// The whole zone configuration from the config service at url, read with the passphrase; null
        /// when it cannot be read (a wrong passphrase included).
        /// </summary>
        public static StorageZoneConfig GetAllConfigfromCS(string url, string passphrase)
        {
            return ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer, false, passphrase, url, false);
        }

        private static string ProtectSecret(string value, string passphrase, bool plain)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            return (plain ? value : EncryptionService.Instance.DecryptFromBase64(value, passphrase)).ProtectBase64();
        }

        private static string Encrypt(string value, string passphrase)
        {
            return string.IsNullOrEmpty(value) ? value : EncryptionService.Instance.EncryptToBase64(value, passphrase);
        }
    }
}
