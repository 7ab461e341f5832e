/*
 * Static helpers that connect an on-premises storage center to its control-plane service and keep
 * its local secrets. Most zone and storage-center calls send authID, which GetAuthID fills from a
 * login POST, so that call has to succeed first. CreateOrJoinZone then finds or creates a zone,
 * fetches the zone secret, stores that secret twice, and creates or updates the storage center
 * record. Remote calls go out in two ways: as form POSTs to .aspx endpoints through SendRequest,
 * or through HttpClient to the v3 API after the target is registered on the shared
 * ProxyServiceHelpers with SetUrl. Zone lists, names, secrets and AES results are kept in
 * OnPremiseCache, and the zone secret and file key also in static fields.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Xml;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using MeldaRix.Libraries.Common;
    using MeldaRix.Libraries.Common.Caching;
    using MeldaRix.Libraries.Common.Models;
    using MeldaRix.Libraries.ConfigService;
    using MeldaRix.Libraries.ConfigService.Model;
    using MeldaRix.Libraries.Logging;
    using MeldaRix.Libraries.RemoteStorage;
    using MeldaRix.Libraries.StorageCenter.Model;
    using MeldaRix.Libraries.StorageCenter.PathSelection;
    using MeldaRix.Libraries.StorageCenter.V3APIUtils;
    using MeldaRix.Libraries.V6Compatibility;
    using MeldaRix.Libraries.ZoneConfigurationUtils;
    using MeldaRix.Security.ZoneAuthentication;
    using MeldaRix.Security.ZoneAuthentication.UrlSigning;
    using MeldaRix.StorageCenter.Common.Configuration;
    using MeldaRix.StorageCenter.Common.Extensions;
    using MeldaRix.StorageCenter.Common.Security;
    using MeldaRix.StorageCenter.Common.Utilities;
    using SzcJsonConverter = MeldaRix.Libraries.Common.SafeJsonConverter;
    using MeldaRix.Libraries.RegistryUtils;

    /// <summary>
    /// All state is static and shared by every caller: the authID session, the two error texts, the
    /// cached zone secret and encryption key, and the service objects built in the static
    /// constructor. Many members report failure by logging and returning false, an empty string or
    /// a default value, while a few, such as Send, GetUserPrincipal and IsStorageCenterConfigured,
    /// let exceptions reach the caller.
    /// </summary>
    public static class OnPremise
    {
        #region private ILogger methods       
        
        /// <summary>
        /// Logger for IsMeldaRixReachable and IsProxyConfigured; the other members that log write
        /// through LogManager instead.
        /// </summary>
        private static ILogger<OnPremise.Log> _logger = new SzcLogger<OnPremise.Log>();
        /// <summary>
        /// Base of the GetZoneList cache key. The multiTenant flag is appended, so the two lists
        /// are cached apart as "zone-list_True" and "zone-list_False".
        /// </summary>
        private const string ZoneListCacheKey = "zone-list";
        /// <summary>
        /// Matches a percent escape whose two hex digits are uppercase, such as "%2F";
        /// ToLowerUrlEncoded uses it. A mixed escape such as "%aF" matches neither this pattern nor
        /// the lowercase one, so both conversions leave it unchanged.
        /// </summary>
        private static readonly Regex _urlEncodingPatternUpper = new Regex("%[0-9A-F]{2}", RegexOptions.Compiled);
        /// <summary>
        /// Lowercase counterpart of the pattern above, matching escapes such as "%2f";
        /// ToUpperUrlEncoded uses it.
        /// </summary>
        private static readonly Regex _urlEncodingPatternLower = new Regex("%[0-9a-f]{2}", RegexOptions.Compiled);
        /// <summary>
        /// Shared helper. The v3 calls register their target URL on it through SetUrl, it supplies
        /// the proxy for SendRequest, Send and LoadXmlDoc, and it is passed into the auth and
        /// storage center services.
        /// </summary>
        private static ProxyServiceHelpers _proxyServiceHelpers = null;
        /// <summary>
        /// The auth service, storage center service and encryption setting are built once in the
        /// static constructor. Any of them that the constructor does not reach before an exception
        /// stays null.
        /// </summary>
        private static MeldaRixAuthService _meldaRixAuthService = null;
        private static IStorageCenterService _storageCenterService = null;
        private static IEncryptionSetting _encryptionSetting = null;
        /// <summary>
        /// Process-wide in-memory cache. It holds zone lists, zone names, zone secrets and AES
        /// encrypt and decrypt results, each kind under its own key prefix.
        /// </summary>
        internal static readonly ICacheProvider OnPremiseCache = Common.Caching.InMemoryCacheProvider.Instance;
        /// <summary>
        /// Empty type used only as the category argument of _logger.
        /// </summary>
        private class Log
        {
        }
        #endregion 

        /// <summary>
        /// Outcome texts that IsMeldaRixReachable returns and that its status-writing overload
        /// stores.
        /// </summary>
        public class SFConnectStatus
        {
            /// <summary>
            /// Returned when MeldaRixUrl has no value in the options, before any network call is
            /// made.
            /// </summary>
            public const string NotConfigured = "Not Configured";

            /// <summary>
            /// Returned when the storage center lookup gives no object or an empty id.
            /// </summary>
            public const string NoMainAppResponse = "No Response from MainApp";

            public const string FailedConnect = "Failed to connect to the MainApp";
 
            /// <summary>
            /// Success text. When the check returns it, IsMeldaRixReachable(string) also writes a
            /// timestamp.
            /// </summary>
            public const string Success = "OK";
        }

        /// <summary>
        /// Registry value names for per-service status. The status names end in "Status", which
        /// lets IsMeldaRixReachable(string) derive the matching time names from them.
        /// </summary>
        public class SFConnectSvcType
        {
            /// <summary>
            /// Captures the delete service status in the StorageDb
            /// </summary>
            public const string DeleteSvc = "DeleteSvcStatus";

            /// <summary>
            /// Captures the copy service status in the StorageDb
            /// </summary>
            public const string CopySvc = "CopySvcStatus";

            /// <summary>
            /// Captures the last time the delete service sent status successfully to MainApp
            /// </summary>
            public const string DeleteSvcTime = "DeleteSvcSFConnectLastSent";

            /// <summary>
            /// Captures the last time the copy service sent status successfully to MainApp
            /// </summary>
            public const string CopySvcTime = "CopySvcSFConnectLastSent";
        }

        /// <summary>
        /// Zone kinds, sent to the API as their names. CreateOrUpdateZone sends
        /// ZoneType.Private.ToString(), which is "Private", when it creates a zone.
        /// </summary>
        public enum ZoneType
        {
            Private,
            Public,
            ObrotroManaged,
            PrivateObrotroManaged,
            StorageAccelerator,
            Zone,
            CloudZone,
        }

        /// <summary>
        /// Runs once, before the class is first used. Version is set to empty first, so it has a
        /// value even when reading the assembly version throws. The services are built in
        /// dependency order: proxy helpers first, then the auth service that takes them, then the
        /// storage center service that takes both. An exception skips the rest of the try block and
        /// is only logged.
        /// </summary>
        static OnPremise()
        {
            _format = "json";
            Version = string.Empty;

            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                Version = string.Format("{0:D1}.{1:D1}.{2:D1}", v.Major, v.Minor, v.Build);

                _proxyServiceHelpers = new ProxyServiceHelpers();
                _meldaRixAuthService = new MeldaRixAuthService(_proxyServiceHelpers);
                _storageCenterService = new StorageCenterService(_meldaRixAuthService, _proxyServiceHelpers);
                // SaveEncrSetting and IsEncrDisabled both go through this instance.
                _encryptionSetting = new EncryptionSetting(null);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("OnPremise.OnPremise() Exception in getting version: {0}", ex));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("OnPremise.OnPremise() Version: {0}", Version));
        }

        /// <summary>
        /// Decrypted zone secret, cached by GetZoneSecret(). Once it is non-empty, it is returned
        /// without any further lookup for the life of the process. It is volatile so that a value
        /// written by one thread is seen by the others.
        /// </summary>
        private static volatile string _zoneSecret = string.Empty;
        /// <summary>
        /// Session id from GetAuthID, sent with most .aspx and v3 requests.
        /// </summary>
        private static string _authID = string.Empty;
        /// <summary>
        /// Backing fields for lastErrorMsg and jsonErrorMsg; the lastErrorMsg getter decides how
        /// the two combine.
        /// </summary>
        private static string _lastErrorMsg = string.Empty;
        private static string _jsonErrorMsg = string.Empty;
        /// <summary>
        /// Response format requested from the .aspx endpoints as "&amp;fmt=". The static
        /// constructor sets it to "json".
        /// </summary>
        private static string _format;
        public static readonly string Version;
        /// <summary>
        /// Decrypted file encryption key, filled by GetEncryptionKey on its first success.
        /// </summary>
        private static string EncryptionKey;
        /// <summary>
        /// Keys file under StorageLocation, used by the key read and store helpers unless a caller
        /// passes another name.
        /// </summary>
        private static string SCKeysFileName = "SCKeys.txt";

        public static string authID
        {
            get { return _authID; }
            set { _authID = value; }
        }

        /// <summary>
        /// Reading prefers the API error text that jsonParse stores. Once that text is non-empty,
        /// it masks every later lastErrorMsg assignment until it is reset through the jsonErrorMsg
        /// setter.
        /// </summary>
        public static string lastErrorMsg
        {
            get 
            {
                if (!string.IsNullOrEmpty(_jsonErrorMsg))
                {
                    return _jsonErrorMsg;
                }

                // With no error recorded, reading writes "Unknown Failure" into the backing field,
                // so later reads keep that text until the setter replaces it.
                if (string.IsNullOrEmpty(_lastErrorMsg))
                {
                    _lastErrorMsg = "Unknown Failure";
                }

                return _lastErrorMsg;
            }
            set { _lastErrorMsg = value; }
        }

        public static string jsonErrorMsg
        {
            get { return _jsonErrorMsg; }
            set { _jsonErrorMsg = value; }
        }

        /// <summary>
        /// Uses the zone secret from GetZoneSecret(), which must be Base64 text, or
        /// Convert.FromBase64String throws FormatException.
        /// </summary>
        public static bool Validate(string authString, string encryptedString)
        {
            return Validate(authString, encryptedString, Convert.FromBase64String(GetZoneSecret()));
        }

        #region Security Services
        /// <summary>
        /// Computes HMAC-SHA256 of the UTF-8 bytes of authString under the given secret and
        /// Base64-encodes the hash. The result is compared with encryptedString by ordinal
        /// equality, so a signature that differs only in letter case fails.
        /// </summary>
        public static bool Validate(string authString, string encryptedString, byte[] encodedsecretbytes)
        {
            string inputstr = String.Empty;

            inputstr = encryptedString;

            HMACSHA256 hashstring = new HMACSHA256(encodedsecretbytes);
            String authStrHashed = Convert.ToBase64String(hashstring.ComputeHash(new UTF8Encoding().GetBytes(authString)));

            if (authStrHashed == inputstr)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validates the signature in up to three tries. The first uses the text before "&amp;h=",
        /// the second that text with its percent escapes lowercased, and the third with them
        /// uppercased. A variant equal to the original is skipped because it would hash the same.
        /// For "a?p=%2f&amp;h=X", the lowercased form equals the original and is skipped, so
        /// "a?p=%2F" is tried last.
        /// </summary>
        public static bool ValidateRequest(string reqURI, string fixedhVal, byte[] encodedsecretbytes)
        {
            // Regex.Split on "&h=" keeps everything before the first occurrence. With no "&h=" in
            // reqURI, the whole URI is hashed.
            string hNonHost = Regex.Split(reqURI, "&h=")[0];
            bool ValidateResult = OnPremise.Validate(hNonHost, fixedhVal, encodedsecretbytes);
            if (!ValidateResult)
            {
                string upper = OnPremise.ToLowerUrlEncoded(hNonHost);
                ValidateResult = (!hNonHost.Equals(upper) && OnPremise.Validate(upper, fixedhVal, encodedsecretbytes));
                if (!ValidateResult)
                {
                    string lower = OnPremise.ToUpperUrlEncoded(hNonHost);
                    ValidateResult = (!hNonHost.Equals(lower) && OnPremise.Validate(lower, fixedhVal, encodedsecretbytes));
                }
            }

            return ValidateResult;
        }

        /// <summary>
        /// Checks the signature with the zone authentication library. The configured zone id and
        /// the decrypted zone secret feed the secret lookup, and the parameters ht, exp, token and
        /// zsid must all be covered by the signature.
        /// </summary>
        public static bool ValidateRequest(Uri requestUri)
        {
            string sZoneId = V6Config.Get<StorageCenterOptions>().ZoneId;

            string strZoneSecret = GetZoneSecret();

            ZoneSecretFinder fin = new ZoneSecretFinder(new ZoneSecretRepository(sZoneId, strZoneSecret, null));

            Clock clk = new Clock();
            UrlValidatorOptions urlOpts = new UrlValidatorOptions();
            urlOpts.ParamsRequiredToBeSigned = new string[] { "ht", "exp", "token", "zsid" };

            UrlValidator validator = new UrlValidator(fin, clk, urlOpts);

            return validator.ValidateSignature(requestUri, sZoneId, null);
        }

        /// <summary>
        /// Check if requestUri is a valid url.
        /// </summary>
        /// <param name="requestUri">The request Uri.</param>
        public static bool IsURLValid(Uri requestUri)
        {
            // When ValidateRequests is off in Configuration, every URI is accepted without reading
            // the zone secret.
            return !Configuration.ValidateRequests || ValidateRequest(requestUri);
        }

        /// <summary>
        /// Uppercases the hex digits of lowercase escapes, so "%2f" becomes "%2F"; all other text
        /// keeps its case.
        /// </summary>
        public static string ToUpperUrlEncoded(string urlEncodedInput)
        {
            return _urlEncodingPatternLower.Replace(urlEncodedInput, match => match.Value.ToUpper());
        }

        /// <summary>
        /// Reverse of ToUpperUrlEncoded: "%2F" becomes "%2f".
        /// </summary>
        public static string ToLowerUrlEncoded(string urlEncodedInput)
        {
            return _urlEncodingPatternUpper.Replace(urlEncodedInput, match => match.Value.ToLower());
        }
        #endregion

        #region Configuration Service methods

        /// <summary>
        /// Gets the storage provider type the SC is configured with
        /// </summary>
        /// <returns></returns>
        public static StorageProviderType GetStorageProviderType()
        {
            return V6Config.Get<StorageCenterOptions>().StorageProvider;
        }

        /// <summary>
        /// Simple check if the SC is configured with either AzureStorage or S3-Compatible
        /// </summary>
        /// <returns></returns>
        public static bool IsCloudStorageEnabled()
        {
            // Both WindowsAzure and AmazonS3 count as cloud storage; any other provider value
            // returns false.
            StorageProviderType storageProviderType = GetStorageProviderType();
            return storageProviderType == StorageProviderType.WindowsAzure ||
                storageProviderType == StorageProviderType.AmazonS3;
        }

        /// <summary>
        /// Reads the externalAddress of one binding from the localhost config service. With no
        /// connectorType it reads the storage center binding. "cifs" or "sp", in any letter case,
        /// selects the CIFS or SharePoint binding. Any other value returns an empty string without
        /// a lookup. Exceptions are logged and also give an empty string.
        /// </summary>
        public static string GetExternalAddress(string connectorType = null)
        {
            string externalAddress = string.Empty;
            try
            {
                string storageCenterId = V6Config.Get<StorageCenterOptions>().StorageCenterId;
                KeyValuePair<string, string> csConfig = new KeyValuePair<string, string>();
                if (string.IsNullOrEmpty(connectorType))
                {
                    csConfig = ConfigServiceHelpers.GetStorageCenterInfo(storageCenterId, ConfigServiceHelpers.ConfigServerType.Localhost).storageCenterInfo;
                    externalAddress = SzcJsonConverter.Deserialize<StorageCenterBinding>(csConfig.Value).externalAddress;
                }
                else
                {
                    if (string.Equals(connectorType, "cifs", StringComparison.OrdinalIgnoreCase))
                    {
                        csConfig = ConfigServiceHelpers.GetCIFSInfo(storageCenterId, ConfigServiceHelpers.ConfigServerType.Localhost).cifsInfo;
                        externalAddress = SzcJsonConverter.Deserialize<CIFSBinding>(csConfig.Value).externalAddress;
                    }
                    else if (string.Equals(connectorType, "sp", StringComparison.OrdinalIgnoreCase))
                    {
                        csConfig = ConfigServiceHelpers.GetSPInfo(storageCenterId, ConfigServiceHelpers.ConfigServerType.Localhost).sharePointInfo;
                        externalAddress = SzcJsonConverter.Deserialize<SharePointBinding>(csConfig.Value).externalAddress;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("StorageCenter.OnPremise::GetExternalAddress Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            return externalAddress;
        }

        #endregion

        public static bool HasControlPlane()
        {
            string meldaRixUrl = _meldaRixAuthService.GetMeldaRixUrl();
            Uri meldaRixUri;
            return Uri.TryCreate(meldaRixUrl, UriKind.Absolute, out meldaRixUri)
                && !meldaRixUri.IsLoopback;
        }

        /// <summary>
        /// Lazily loads the file encryption key. It reads "SCData1" from the keys file and decrypts
        /// it with the stored pass phrase. The key is cached only on success, so each call after a
        /// failure retries the whole chain. The result is lowercased, so an uppercase hex key from
        /// CreateEncryptionKey such as "0AFF..." comes back as "0aff...". It returns null while
        /// nothing has been loaded.
        /// </summary>
        /// <summary>The id of the zone this storage center serves (the ZoneId setting).</summary>
        public static string GetZoneID()
        {
            return V6Config.Get<StorageCenterOptions>().ZoneId;
        }

        /// <summary>
        /// The key a restricted zone encrypts item metadata (names, paths, links) with before it leaves the zone:
        /// SCData4 of the keys file, decrypted with the pass phrase. Empty when the zone has none.
        /// </summary>
        public static string GetMetaEncryptionKey()
        {
            string storageLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;
            string encryptedKey = string.IsNullOrEmpty(storageLocation) ? null : ReadKeyFromFile("SCData4", storageLocation, SCKeysFileName);
            return string.IsNullOrEmpty(encryptedKey) ? string.Empty : DecryptKeyAES(encryptedKey, GetPassPhraseFromRegistry());
        }

        public static string GetEncryptionKey()
        {
            if (string.IsNullOrEmpty(EncryptionKey))
            {
                // Each missing step logs its own error and leaves EncryptionKey unset: no storage
                // location, no stored key, no pass phrase, or no decrypted result.
                string storageLocation = V6Config.Get<StorageCenterOptions>().StorageLocation; 
                if (!string.IsNullOrEmpty(storageLocation))
                {
                    string encryptedKey = ReadKeyFromFile("SCData1", storageLocation, SCKeysFileName);
                    if (!string.IsNullOrEmpty(encryptedKey))
                    {
                        string passPhrase = GetPassPhraseFromRegistry();
                        if (!string.IsNullOrEmpty(passPhrase))
                        {
                            string decryptedKey = DecryptKeyAES(encryptedKey, passPhrase);
                            if (!string.IsNullOrEmpty(decryptedKey))
                            {
                                EncryptionKey = decryptedKey;

                                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("EncryptionKey read"));
                            }
                            else
                            {
                                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Could not decrypt the encrypted encryption key"));
                            }
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("pass phrase is empty"));
                        }
                    }
                    else
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Encryption key is empty"));
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Storage Location read from config file is empty"));
                }
            }

            // A null key stays null. The cached field keeps its case; only the returned value is
            // lowercased.
            return (EncryptionKey != null) ? EncryptionKey.ToLower() : EncryptionKey;
        }

        /// <summary>
        /// Reads the path selection settings from the localhost config service. Once the config is
        /// read, Enum.TryParse always overwrites pathSelectionStrategy, with the default value when
        /// parsing fails. pathSelectionParams changes only on success. Parsing matches member names
        /// case-sensitively and also accepts numeric text, including numbers that name no member.
        /// </summary>
        public static bool GetPathSelectionSettings(ref PathSelector.PathSelectionStrategyType pathSelectionStrategy, ref string pathSelectionParams)
        {
            bool success = false;
            try
            {
                // Get config from CS in case decryption is required
                StorageCenterConfig storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, false, null, true);

                if (storageCenterConfig == null)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "StorageCenter.OnPremise::GetPathSelectionSettings unable to get config from CS.");
                }
                else
                {
                    if (Enum.TryParse<PathSelector.PathSelectionStrategyType>(storageCenterConfig.PathSelection, out pathSelectionStrategy))
                    {
                        success = true;

                        pathSelectionParams = storageCenterConfig.PathSelectionParams;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("StorageCenter.OnPremise::GetPathSelectionSettings Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            return success;
        }

        /// <summary>
        /// bool.TryParse ignores letter case and gives false for anything it cannot parse. So
        /// "True" saves encryption on, while null, "" or "yes" save it off. The storage location is
        /// passed through and is null by default.
        /// </summary>
        public static bool SaveEncrSetting(string encrSettingValue, string storageLoc = null)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("{0} Enter", nameof(SaveEncrSetting)));
            bool encrSetting;
            bool.TryParse(encrSettingValue, out encrSetting);
            bool result = _encryptionSetting.SaveEncryptionSetting(encrSetting, storageLoc);
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("{0} Exit", nameof(SaveEncrSetting)));

            return result;
        }

        /// <summary>
        /// Only the exact lowercase text "true" counts, so "True" reads as disabled. A null config
        /// or any exception is logged and reported as disabled.
        /// </summary>
        public static bool IsSPEnabled(ConfigServiceHelpers.ConfigServerType type = ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer)
        {
            bool bSPEnabled = false;
            try
            {
                // Get config from CS in case decryption is required
                StorageCenterConfig storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(type, false, null, true);

                if (storageCenterConfig != null)
                {
                    if (storageCenterConfig.SPEnabled == "true")
                    {
                        bSPEnabled = true;
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "IsSPEnabled:: Unable to get the config from config service, scConfig is null");
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("IsSPEnabled:: Exception thrown! Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return bSPEnabled;
        }

        /// <summary>
        /// Uses string.Compare, which is culture-sensitive and case-sensitive. Two nulls are equal,
        /// but null against "" counts as changed because null sorts before every string.
        /// </summary>
        public static bool IsExternalAddressChanged(string previousExternalAddress, string updatedExternalAddress)
        {
            return string.Compare(previousExternalAddress, updatedExternalAddress) != 0;
        }

        /// <summary>
        /// As in IsSPEnabled, only the exact text "true" enables; a null config or an exception
        /// gives false.
        /// </summary>
        public static bool IsStorageCenterEnabled()
        {
            bool scEnabled = false;
            try
            {
                // Always ask the CS (rather than the local file) to make sure we're reading the most up to date configuration.
                StorageCenterConfig storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer, false, null, true);


                if (storageCenterConfig != null)
                {
                    if (storageCenterConfig.StorageCenterEnabled == "true")
                    {
                        scEnabled = true;
                    }
                }
                else
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "IsStorageCenterEnabled:: Unable to get the config from config service, scConfig is null");
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("IsStorageCenterEnabled:: Exception thrown! Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return scEnabled;
        }

        /// <summary>
        /// Configured means the config read from csType has a non-empty StorageLocation. Unlike the
        /// checks around it, this method does not catch exceptions from GetConfigfromCS; they reach
        /// the caller.
        /// </summary>
        public static bool IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType csType)
        {
            bool configured = false;
            // We would want to check the storage location value to know it is configured or not
            StorageCenterConfig storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(csType, false, null, false);

            if (storageCenterConfig != null && !string.IsNullOrEmpty(storageCenterConfig.StorageLocation))
            {
                configured = true;
            }

            return configured;
        }

        /// <summary>
        /// Configured means the primary config service returns a non-empty SharePoint encryption
        /// key.
        /// </summary>
        public static bool IsSPConfigured()
        {
            bool configured = false;
            string encryptionKey = ConfigServiceHelpers.GetSharePointEncryptionKey(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer);
            if (!string.IsNullOrEmpty(encryptionKey))
            {
                configured = true;
            }
            return configured;
        }

        /// <summary>
        /// Negates the encryption flag held by the shared EncryptionSetting, with Enter and Exit
        /// log lines around the call.
        /// </summary>
        public static bool IsEncrDisabled()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("{0} Enter", nameof(IsEncrDisabled)));
            bool result = !_encryptionSetting.IsEncryptionEnabled();
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("{0} Exit", nameof(IsEncrDisabled)));

            return result;
        }

        /// <summary>
        /// Reads TempData1 from StorageCenterOptions and reverses its protection with
        /// PlatformEncryption.UnprotectBase64. Returns null when the option is empty.
        /// </summary>
        public static string GetPassPhraseFromRegistry()
        {
            string encryptedPass = V6Config.Get<StorageCenterOptions>().TempData1;
            if (string.IsNullOrEmpty(encryptedPass))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Warning, string.Format("The Encrypted PassPhrase is null"));
                return null;
            }
            return PlatformEncryption.UnprotectBase64(encryptedPass);
        }

        /// <summary>
        /// Reverses the PlatformEncryption protection of the TempData2 option, which
        /// CreateOrJoinZone writes with ProtectBase64; returns null when it is empty.
        /// GetZoneSecret() reads a different TempData2: the one from the config service, which it
        /// decrypts with DecryptKeyAES and the pass phrase.
        /// </summary>
        public static string GetZoneSecretFromRegistry()
        {
            string encryptedSecret = V6Config.Get<StorageCenterOptions>().TempData2;
            if (string.IsNullOrEmpty(encryptedSecret))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Warning, string.Format("The Encrypted Zone Secret is null"));
                return null;
            }
            return PlatformEncryption.UnprotectBase64(encryptedSecret);
        }

        /// <summary>
        /// Reads from the default keys file, SCKeys.txt, under storageLocation.
        /// </summary>
        public static string ReadKeyFromFile(string keyname, string storageLocation)
        {
            return ReadKeyFromFile(keyname, storageLocation, SCKeysFileName);
        }

        /// <summary>
        /// Loads the whole key-value file at storageLocation joined with fileName. A file without
        /// the "initialized" entry gives an empty string for every key; StoreKeyOnDisk adds that
        /// entry on its first write. Errors are logged and give an empty string, unless
        /// throwExecption is true, in which case they are rethrown after logging.
        /// </summary>
        public static string ReadKeyFromFile(string keyname, string storageLocation, string fileName, bool throwExecption = false)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::ReadKeyFromFile Enter"));

            string key = string.Empty;
            try
            {
                SimpleDatabase db = SimpleDatabase.FromDisk(Path.Combine(storageLocation, fileName));
                if (!db.ContainsKey("initialized"))
                {
                    key = "";
                }
                else
                {
                    key = db[keyname];
                }
            }
            catch (Exception ex)
            {
                // While reading the key, if exception is thrown, then log and throw back the exception.
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                if (throwExecption)
                {
                    throw;
                }
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::ReadKeyFromFile Exit"));

            return key;
        }

        /// <summary>
        /// Decrypts the Base64 key with the pass phrase through the shared EncryptionService.
        /// Non-empty results are cached under a key built from both inputs, so each pair is cached
        /// separately. Empty results are not cached and are retried on the next call. With
        /// fromCache false the cache is not read, but the fresh result still overwrites the cached
        /// entry.
        /// </summary>
        public static string DecryptKeyAES(string encryptedKey, string passPhrase, bool fromCache = true)
        {
            string cacheKey = "OnPremise_AESDecryptionKey_" + encryptedKey + "_" + passPhrase;

            string strDecrKey = GetCachedValueUtil<string>(cacheKey, fromCache);

            if (!string.IsNullOrEmpty(strDecrKey))
            {
                return strDecrKey;
            }

            string decryptedKey = MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance.DecryptFromBase64(encryptedKey, passPhrase);

            if (!string.IsNullOrEmpty(decryptedKey))
            {
                // store in the cache, so that subsequent use will not be affected.
                OnPremiseCache.Set<string>(cacheKey, decryptedKey);
            }
            return decryptedKey;
        }

        /// <summary>
        /// Returns 16 random bytes from the platform RNG as 32 uppercase hex characters, two per
        /// byte: byte 10 becomes "0A" and 255 becomes "FF". On failure it logs and returns an empty
        /// string. The Exit line is logged only on that failure path, because success returns from
        /// inside the try.
        /// </summary>
        public static string CreateEncryptionKey()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateEncryptionKey Enter"));

            try
            {
                RandomNumberGenerator r = RandomNumberGenerator.Create();
                byte[] bytes = new byte[16];
                r.GetBytes(bytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.AppendFormat("{0:X2}", bytes[i]);
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateEncryptionKey Exit"));

            return string.Empty;
        }

        /// <summary>
        /// Counterpart of DecryptKeyAES with its own cache prefix. Non-empty Base64 results are
        /// cached per key and pass phrase pair, so repeated calls with the same pair return the
        /// cached text.
        /// </summary>
        public static string EncryptKeyAES(string encryptionKey, string passPhrase, bool fromCache = true)
        {
            string cacheKey = "OnPremise_AESEncryptionKey_" + encryptionKey + "_" + passPhrase;

            string encryptedKey = GetCachedValueUtil<string>(cacheKey, fromCache);
            if (!string.IsNullOrEmpty(encryptedKey))
            {
                return encryptedKey;
            }

            encryptedKey = MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance.EncryptToBase64(encryptionKey, passPhrase);

            if (!string.IsNullOrEmpty(encryptedKey))
            {
                // store in the cache, so that subsequent use will not be affected.
                OnPremiseCache.Set<string>(cacheKey, encryptedKey);
            }
            return encryptedKey;

        }

        /// <summary>
        /// Loads the keys file or starts a new one, sets a single entry, and writes the whole file
        /// back to the same path. On a new or uninitialized file it first adds "initialized" and
        /// empty placeholder entries; that marker is what lets ReadKeyFromFile return stored values
        /// later. The log masks the key value with "*". Any failure is logged and returns false.
        /// </summary>
        public static bool StoreKeyOnDisk(string keyName, string encryptedKey, string storageLocation, string fileName)
        {
            bool success = true;
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("OnPremise::StoreKeyOnDisk({0},*,{1},{2})", keyName, storageLocation, fileName));

            try
            {
                SimpleDatabase db = SimpleDatabase.FromDiskOrMakeNew(Path.Combine(storageLocation, fileName));
                if (!db.ContainsKey("initialized"))
                {
                    db["initialized"] = "1";
                    db["testNew"] = "";
                    db["Data1"] = "";
                    db["Data2"] = "";
                    db["Data3"] = "";
                    db["Data4"] = "";
                }
                db[keyName] = encryptedKey;
                db.ToDisk(Path.Combine(storageLocation, fileName));
            }
            catch (Exception ex)
            {
                // Error while trying to write key to file, log and return false.
                success = false;
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise:StoreKeyOnDisk:: Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            return success;
        }

        public static string Sign(Uri uri, string secret)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("UpdateQueueThread::Sign - Enter"));

            byte[] key = Convert.FromBase64String(secret);
            string verb = uri.PathAndQuery;
            HMACSHA256 hmacsha256 = new HMACSHA256(key);
            byte[] hash = hmacsha256.ComputeHash(new UTF8Encoding().GetBytes(verb));

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("UpdateQueueThread::Sign - Exit"));

            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Blocks on the async call. Any exception, including one wrapped by .Result, is reported
        /// as FailedConnect.
        /// </summary>
        /// <summary>
        /// Checks the MeldaRix API as IsMeldaRixReachable() does and records the outcome (an SFConnectStatus text) in the
        /// registry value statusValueName; after a successful check, also the time in its "SFConnectLastSent" companion
        /// (DeleteSvcStatus -> DeleteSvcSFConnectLastSent, see SFConnectSvcType).
        /// </summary>
        public static CallResult<string> IsMeldaRixReachable(string statusValueName)
        {
            // The status value is written on every call: the success text when the check succeeds,
            // and the failure message otherwise.
            var result = IsMeldaRixReachable();
            setRegistryValue(statusValueName, result.IsSuccess ? result.Result : result.FailureMessage);
            // Only names ending in "Status" get a timestamp; for any other name, only the status
            // is written. The time is local time in 24-hour form.
            if (result.IsSuccess && statusValueName.EndsWith("Status", StringComparison.Ordinal))
            {
                setRegistryValue(statusValueName.Substring(0, statusValueName.Length - "Status".Length) + "SFConnectLastSent",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return result;
        }

        /// <summary>
        /// The check has two steps. First, MeldaRixUrl must be set in the options. Second, the
        /// configured storage center must be found remotely with a non-empty Id. The ?. operator
        /// turns a null storage center into a null id, which returns NoMainAppResponse rather than
        /// throwing.
        /// </summary>
        public static CallResult<string> IsMeldaRixReachable()
        {
            using (_logger.LogBeginScope("IsMeldaRixReachable"))
            {
                try
                {
                    // By Now the Zone and SC should have been configured, if not bail out.
                    if (V6Config.Get<StorageCenterOptions>().MeldaRixUrl.HasNoValue())
                    {
                        _logger.LogDebug("MeldaRixURL is null or empty - StorageCenter is probably not configured");
                        return CallResult.Fail<string>(SFConnectStatus.NotConfigured);
                    }

                    string sfId = _storageCenterService.GetStorageCenterAsync(V6Config.Get<StorageCenterOptions>().StorageCenterId).Result?.Id;
                    if (string.IsNullOrEmpty(sfId))
                    {
                        _logger.LogDebug("GetStorageCenter json response is null or empty");
                        return CallResult.Fail<string>(SFConnectStatus.NoMainAppResponse);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "IsMeldaRixReachable failed.");
                    return CallResult.Fail<string>(SFConnectStatus.FailedConnect);
                }

                return CallResult.Success<string>(SFConnectStatus.Success);
            }
        }

        #region Zone Management
        /// <summary>
        /// Returns the cached list for this multiTenant value when one is present. Otherwise it
        /// GETs sf/v3/Zones?services=None with authID; setting Path replaces any path the v3 base
        /// URL had. A successful response is parsed and cached, even when parsing produced an empty
        /// list. A failed status sets lastErrorMsg to the reason phrase. Both a failed status and
        /// any exception return a new, uncached empty list.
        /// </summary>
        public static List<Zone> GetZoneList(bool multiTenant)
        {
            HttpClient httpClient = null;
            HttpResponseMessage httpResponse = null;

            try
            {
                List<Zone> cachedZoneList;
                cachedZoneList = OnPremiseCache.Get<List<Zone>>(ZoneListCacheKey + "_" + multiTenant);
                if (cachedZoneList != null)
                {
                    return cachedZoneList;
                }

                UriBuilder adminUri = new UriBuilder(_meldaRixAuthService.GetMeldaRixV3ApiBaseUrl());
                httpClient = _meldaRixAuthService.CreateHttpClient(adminUri.Uri.ToString(), authID);
                adminUri.Path = "sf/v3/Zones";
                adminUri.Query = "services=None";
                _proxyServiceHelpers.SetUrl(adminUri.Uri.ToString());
                httpResponse = _proxyServiceHelpers.GetRequest(httpClient);
                if (httpResponse.IsSuccessStatusCode)
                {
                    List<Zone> zoneList = ParseZoneList(httpResponse.Content.ReadAsStringAsync().Result, multiTenant);
                    OnPremiseCache.Set<List<Zone>>(ZoneListCacheKey + "_" + multiTenant, zoneList);
                    return zoneList;
                }
                else
                {
                    lastErrorMsg = httpResponse.ReasonPhrase;
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.GetZoneList() Failed to get list of zones: {0}", httpResponse.ReasonPhrase));
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.GetZoneList() exception: \n{0}", ex));
            }
            finally
            {
                if (httpResponse != null)
                    httpResponse.Dispose();
                if (httpClient != null)
                    httpClient.Dispose();
            }

            return new List<Zone>();

        }

        /// <summary>
        /// Deserializes the API envelope and keeps the zones whose IsMultiTenant equals the flag.
        /// Id, Name and ZoneType are copied and AccountId is set to null. A bad item is logged by
        /// its index and skipped. A bad envelope, or one without a Value, is logged, sets
        /// lastErrorMsg, and returns whatever was collected up to that point.
        /// </summary>
        private static List<Zone> ParseZoneList(string jsonData, bool multiTenant = false)
        {
            // Get the new list
            var zoneList = new List<Zone>();
            try
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::ParseZoneList: json_data -\n{0}", jsonData));

                MeldaRixApiResponse<List<MeldaRixApiV1Zone>> json_data = SzcJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1Zone>>>(jsonData);
                int count = json_data.Value.Count;
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        Zone zone = new Zone();

                        try
                        {
                            // A KeyNotFoundException while reading the flag counts the zone as
                            // single-tenant.
                            zone.IsMultiTenant = json_data.Value[i].IsMultiTenant;
                        }
                        catch (KeyNotFoundException)
                        {
                            zone.IsMultiTenant = false;
                        }

                        if (zone.IsMultiTenant != multiTenant)
                        {
                            continue;
                        }

                        zone.Id = json_data.Value[i].Id;
                        zone.Name = json_data.Value[i].Name;
                        zone.AccountId = null;
                        zone.Type = json_data.Value[i].ZoneType;
                        zoneList.Add(zone);
                    }
                    catch (Exception ex)
                    {
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("ParseZoneList: Skipping item({0}). Exception in parsing zoneList: \n{1}", i, ex));
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0}", ex));
                lastErrorMsg = string.Format("Failed to parse data returned from meldarix website");
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::ParseZoneList Exit"));

            return zoneList;
        }

        /// <summary>
        /// Registers this storage center in a zone in a fixed order, and any failing step logs and
        /// returns false. Joining looks the zone up by name. Otherwise the configured zone is
        /// updated, or a new one created, with services built from the flags. The zone secret is
        /// then stored protected in the options' TempData2 and AES-encrypted with passPhrase in
        /// szcp.TempData2. Finally the storage center is created or updated, both ids are saved to
        /// the options, and szcp.ZoneID is set.
        /// </summary>
        public static bool CreateOrJoinZone(ref string sStorageCenterID, string zoneName, bool multiTenant, string externalAddress,
            string hostname, bool join, bool force, string passPhrase, ref StorageCenterConfig szcp, bool isStrorageCenterEnabled, StorageProviderType providerType, bool isCIFSEnabled,
            bool isSPEnabled, bool isFilePreviewingEnabled, bool isFileEditingEnabled)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateOrJoinZone Enter"));

            var options = V6Config.GetWritable<StorageCenterOptions>();
            string sZoneId = String.Empty;
            if (join)
            {
                sZoneId = GetZoneIdFromZoneName(zoneName, multiTenant);
            }
            else
            {
                sZoneId = CreateOrUpdateZone(zoneName, isStrorageCenterEnabled, providerType, isCIFSEnabled, isSPEnabled, isFilePreviewingEnabled, isFileEditingEnabled, multiTenant);
            }

            // Normalized before the storage center calls, so the address is sent lowercased and
            // with a scheme. A null address throws here, after the zone step has already run.
            externalAddress = NormalizeSecureUrl(externalAddress);

            // Both lookup paths signal failure with an empty id. GetZoneIdFromZoneName returns one
            // when no name matches; CreateOrUpdateZone returns one when creation fails and no zone
            // id was configured.
            if (sZoneId == String.Empty)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Could not obtain zone ID"));
                return false;
            }

            // Fetched by zone id; the cache is used when it already holds the secret.
            string zoneSecret = GetZoneSecret(sZoneId);
            if (zoneSecret == String.Empty)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Could not obtain zone secret"));
                return false;
            }

            string encryptedSecret = PlatformEncryption.ProtectBase64(zoneSecret);
            if (options.TryUpdate(x => x.SetTempData2(encryptedSecret)))
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, string.Format("Stored the zone secret successfully"));
            }
            else
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Failed to store zone secret"));
                return false;
            }

            string encryptedZoneSecret = EncryptKeyAES(zoneSecret, passPhrase);
            if (!String.IsNullOrEmpty(encryptedZoneSecret))
            {
                szcp.TempData2 = encryptedZoneSecret;
            }
            else
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Failed to store zone secret"));
                return false;
            }


            // A storage center id already in the options means this host is registered, so that
            // record is updated instead of a new one being created.
            sStorageCenterID = V6Config.Get<StorageCenterOptions>().StorageCenterId;
            if (string.IsNullOrEmpty(sStorageCenterID))
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("Creating new storage center"));
                // When creating the storage center fails on the non-join path, the zone id from
                // CreateOrUpdateZone is deleted, whether that call created the zone or updated the
                // configured one. A joined zone is left alone.
                if (CreateStorageCenter(ref sStorageCenterID, sZoneId, externalAddress, hostname, force) == false)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Failed to create new storage center"));
                    if (join == false)
                    {
                        if (DeleteZone(sZoneId) == false)
                        {
                            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("Zone {0} deletion failed", zoneName));
                        }
                    }
                    return false;
                }
            }
            else
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("Updating existing storage center"));
                if (!UpdateStorageCenter(sStorageCenterID, sZoneId, externalAddress, hostname))
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Failed to update storage center"));
                    return false;
                }
            }

            // Copied into a local variable because a lambda cannot capture the ref parameter
            // sStorageCenterID.
            string storageCenterId = sStorageCenterID;
            if (!options.TryUpdate(x => x.SetStorageCenterId(storageCenterId)))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Failed to store StorageCenterID");
                return false;
            }

            // Saved last, after the storage center step succeeded, so an earlier failure leaves
            // the previously configured zone id in place.
            CallResult updateResult = V6Config.GetWritable<StorageCenterOptions>().TryUpdate(x => x.SetZoneId(sZoneId));
            if (!updateResult)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "Failed to store ZoneID. Error: " + updateResult.FailureMessage);
                return false;
            }

            szcp.ZoneID = sZoneId;

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateOrJoinZone Exit"));

            return true;
        }

        /// <summary>
        /// POSTs post_data as UTF-8 form data and returns the whole response body. Non-success HTTP
        /// statuses make GetResponse throw. Those statuses, like network errors, are logged, copied
        /// into lastErrorMsg and turned into an empty string, so callers test for empty to detect
        /// failure. The proxy is attached only when the options enable it.
        /// </summary>
        public static string SendRequest(string url, string post_data, string credentials = null)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::SendRequest {0}", url));

            // Sends the request and returns the result string

            if (!string.IsNullOrEmpty(credentials))
            {
                // credentials is appended as-is, so it must bring its own leading "&", as
                // GetAuthID's "&username=..." part does.
                post_data += credentials;
            }

            string response_data = string.Empty;

            try
            {
                var webrequest = (HttpWebRequest)WebRequest.Create(url);
                webrequest.Method = "POST";

                byte[] postBytes = Encoding.UTF8.GetBytes(post_data);

                HttpWebResponse webResponse = null;

                // Set values for the request back
                webrequest.ContentType = "application/x-www-form-urlencoded";
                webrequest.ContentLength = postBytes.Length;

                if (IsProxyConfigured())
                {
                    webrequest.Proxy = _proxyServiceHelpers.GetProxyObject();
                }

                using (var requestStream = webrequest.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Flush();
                    requestStream.Close();
                }

                webResponse = (HttpWebResponse)webrequest.GetResponse();

                using (StreamReader readthis = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8, true))
                {
                    response_data = readthis.ReadToEnd();   // Return the string from http
                    readthis.Close();
                }

                webResponse.Close();
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                lastErrorMsg = ex.Message;

                return response_data;
            }
            return response_data;

        }

        /// <summary>
        /// Unwraps the API envelope. When its Error flag is false, Value is returned. Otherwise
        /// ErrorMessage goes into jsonErrorMsg and default(T) is returned, which is null for the
        /// dictionary callers. Those callers index the result directly, so an API error surfaces as
        /// a NullReferenceException inside their own catch. Unparsable text also returns default(T)
        /// and sets lastErrorMsg.
        /// </summary>
        public static T jsonParse<T>(string json_data)
        {
            T resultData = default(T);
            try
            {
                MeldaRixApiResponse<T> js = SzcJsonConverter.Deserialize<MeldaRixApiResponse<T>>(json_data);
                if (!js.Error)
                {
                    resultData = js.Value;
                }
                else
                {
                    jsonErrorMsg = js.ErrorMessage;

                    LogManager.WriteLog1(LogLevel.High, LogMessageType.Error, lastErrorMsg);
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1} \n{2}", ex.Message, ex.StackTrace, json_data));
                lastErrorMsg = string.Format("Failed to parse data returned from meldarix website");

                return resultData;
            }

            return resultData;
        }

        /// <summary>
        /// Logs in with the form fields op=login and fmt, sending the escaped user name and
        /// password as the credentials part of SendRequest. On an empty response it returns false
        /// and keeps the previous authID. Otherwise authID is cleared first, so a parse failure, a
        /// missing "authid" entry or an empty id all leave it empty and return false.
        /// </summary>
        public static bool GetAuthID(string userName, string password)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetAuthID Enter"));

            string getAuthUrl = _meldaRixAuthService.GetMeldaRixUrl() + "getAuthID.aspx";
            string strFirstPart = "op=login" + "&fmt=" + _format;
            // Uri.EscapeDataString stops an "&" or "=" in the password from splitting the form
            // fields: "a&b" is sent as "a%26b".
            string strSecondPart = "&username=" + Uri.EscapeDataString(userName) + "&password=" + Uri.EscapeDataString(password);

            bool rslt = false;
            try
            {
                string json_data = SendRequest(getAuthUrl, strFirstPart, strSecondPart);
                if (string.IsNullOrEmpty(json_data))
                {
                    return false;
                }

                authID = string.Empty;

                //json response is dictionary, so deserializing in to dictionary.
                Dictionary<string, string> dict = jsonParse<Dictionary<string, string>>(json_data);

                string responseAuthID = dict["authid"];
                authID = responseAuthID;
                if (responseAuthID == string.Empty)
                {
                    return false;
                }
                rslt = true;
            }
            catch (System.Exception ex)
            {
                rslt = false;
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetAuthID Exit"));
            return rslt;
        }

        public static bool UpdateStorageCenter(string storageCenterID, string zoneID, string externalAddress, string hostname)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::UpdateStorageCenter Enter"));

            bool success = false;
            try
            {
                string internalIP = GetInternalIP();

                Dictionary<string, string> metaInfo = new Dictionary<string, string>();
                metaInfo.Add("HostName", hostname);
                metaInfo.Add("ExternalAddress", externalAddress);
                metaInfo.Add("LocalAddress", (!string.IsNullOrEmpty(internalIP)) ? internalIP : "127.0.0.1");
                metaInfo.Add("Version", Version);
                metaInfo.Add("MetadataProxyAddress", string.Empty);

                UriBuilder adminUri = new UriBuilder(_meldaRixAuthService.GetMeldaRixV3ApiBaseUrl());
                UriBuilder uriBuilder = new UriBuilder(adminUri.Uri);
                uriBuilder.Path = string.Format("/sf/v3/StorageCenters({0})", storageCenterID);

                _proxyServiceHelpers.SetUrl(uriBuilder.ToString());

                using (HttpClient httpClient = _meldaRixAuthService.CreateHttpClient(adminUri.ToString(), authID))
                {
                    using (HttpResponseMessage httpResponse = ProxyServiceHelpers.PatchRequest(httpClient, string.Empty, metaInfo))
                    {
                        httpResponse.EnsureSuccessStatusCode();
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("StorageCenter.OnPremise::UpdateStorageCenter exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::UpdateStorageCenter Exit"));

            return success;
        }

        /// <summary>
        /// POSTs the storage center's host name, addresses and version to the zone's StorageCenters
        /// collection, using authID. On success the new id is saved to the options and returned
        /// through sStorageCenterID. An empty id or a failed save returns false without setting the
        /// ref parameter. On an error status the body is read as ErrorContent and its message text
        /// becomes lastErrorMsg; an unparsable error body throws into the catch instead.
        /// </summary>
        public static bool CreateStorageCenter(ref string sStorageCenterID, string zoneID, string externalAddress, string hostname, bool force)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateStorageCenter Enter"));

            var options = V6Config.GetWritable<StorageCenterOptions>();
            string internalIP = string.Empty;
            // GetInternalIP returns an empty string when it finds no IPv4 address, so loopback is
            // sent instead.
            if ((internalIP = GetInternalIP()) == string.Empty)
            {
                internalIP = "127.0.0.1";
            }


            HttpClient httpClient = null;

            try
            {
                string baseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
                httpClient = _meldaRixAuthService.CreateHttpClient(baseUrl, authID);
                _proxyServiceHelpers.SetUrl(baseUrl + "/Zones(" + zoneID + ")/StorageCenters");

                // Sent as an empty MetadataProxyAddress.
                string federatedZoneId = string.Empty;

                Dictionary<string, string> metaInfo = new Dictionary<string, string>();
                metaInfo.Add("HostName", hostname);
                metaInfo.Add("ExternalAddress", externalAddress);
                metaInfo.Add("LocalAddress", internalIP);
                metaInfo.Add("Version", Version);
                metaInfo.Add("MetadataProxyAddress", federatedZoneId);

                HttpResponseMessage httpResponse = ProxyServiceHelpers.PostRequest(httpClient, string.Empty, metaInfo);
                
                string scID = string.Empty;

                if (httpResponse.IsSuccessStatusCode)
                {
                    Common.Models.StorageCenter storageCenter = SzcJsonConverter.Deserialize<Common.Models.StorageCenter>(httpResponse.Content.ReadAsStringAsync().Result);
                    scID = storageCenter.Id;
                    if (scID == string.Empty)
                    {
                        return false;
                    }
                }
                else
                {
                    var errorContent = SzcJsonConverter.Deserialize<ErrorContent>(httpResponse.Content.ReadAsStringAsync().Result);
                    lastErrorMsg = errorContent.message.value;                    

                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Failed to Create StorageCenter: {0}", lastErrorMsg));

                    return false;
                }

                if (!options.TryUpdate(x => x.SetStorageCenterId(scID)))
                {
                    return false;
                }

                sStorageCenterID = scID;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1} \n{2}", ex, ex.Message, ex.StackTrace));
                return false;
            }
            finally
            {
                if (httpClient != null)
                    httpClient.Dispose();
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateStorageCenter Exit"));

            return true;
        }

        /// <summary>
        /// Deletes through the storagecenter.aspx form endpoint, where success means the exact body
        /// "SUCCESS". Anything else, including the empty body of a failed request, returns false.
        /// On success the storage center id and then the protected zone secret in TempData2 are
        /// cleared from the options; a failed save stops there and returns false.
        /// </summary>
        public static bool DeleteStorageCenter(string sStorageCenterID)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::DeleteStorageCenter Enter"));


            var options = V6Config.GetWritable<StorageCenterOptions>();
            string getAuthUrl = _meldaRixAuthService.GetMeldaRixUrl() + "storagecenter.aspx";

            string sInternalIP;
            sInternalIP = string.Empty;
            if ((sInternalIP = GetInternalIP()) == string.Empty)
            {
                sInternalIP = "127.0.0.1";
            }

            try
            {
                string strSecondPart = "op=delete&authid=" + authID + "&id=" + sStorageCenterID;
                string response_data = SendRequest(getAuthUrl, strSecondPart);

                if (("SUCCESS" != response_data))
                {
                    return false;
                }

                if (!options.TryUpdate(x => x.SetStorageCenterId(string.Empty)))
                {
                    return false;
                }
                if (!options.TryUpdate(x => x.SetTempData2(string.Empty)))
                {
                    return false;
                }

            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                return false;
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::DeleteStorageCenter Exit"));
            return true;
        }

        /// <summary>
        /// Returns the cached name for the id when fromCache allows. Otherwise it calls zone.aspx
        /// with op=get and reads "name" from the result. Only a non-empty name is cached, so misses
        /// and failures are retried on every call, and fromCache false refreshes the cached entry.
        /// </summary>
        public static string GetZoneName(string zoneID, bool fromCache = true)
        {
            string cacheKey = "OnPremise_ZoneName_" + zoneID;

            string zoneName = GetCachedValueUtil<string>(cacheKey, fromCache);
            if (!string.IsNullOrEmpty(zoneName))
            {
                return zoneName;
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetZoneName Enter"));

            string getZoneUrl = _meldaRixAuthService.GetMeldaRixUrl() + "zone.aspx";

            string sZoneName = string.Empty;
            try
            {
                string strSecondPart = "op=get&id=" + zoneID + "&authid=" + authID + "&version=" + Version + "&fmt=" + _format;

                string json_data = SendRequest(getZoneUrl, strSecondPart);
                if (string.IsNullOrEmpty(json_data))
                {
                    return sZoneName;
                }

                Dictionary<string, string> dict = jsonParse<Dictionary<string, string>>(json_data);

                sZoneName = dict["name"];
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetZoneName Exit"));

            if (!string.IsNullOrEmpty(sZoneName))
            {
                OnPremiseCache.Set<string>(cacheKey, sZoneName);
            }

            return sZoneName;
        }

        /// <summary>
        /// Follows the same pattern as GetZoneName, using op=getex and the "secret" entry. Only a
        /// non-empty secret is cached, under the zone id. A failure returns an empty string, which
        /// CreateOrJoinZone treats as fatal.
        /// </summary>
        public static string GetZoneSecret(string zoneID, bool fromCache = true)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetZoneSecret Enter"));

            string cacheKey = "OnPremise_ZoneSecret_" + zoneID;

            string zoneSecret = GetCachedValueUtil<string>(cacheKey, fromCache);
            if (!string.IsNullOrEmpty(zoneSecret))
            {
                return zoneSecret;
            }

            string getZoneUrl = _meldaRixAuthService.GetMeldaRixUrl() + "zone.aspx";

            string sZoneSecret = string.Empty;
            try
            {
                string strSecondPart = "op=getex&authid=" + authID + "&id=" + zoneID + "&fmt=" + _format;

                string json_data = SendRequest(getZoneUrl, strSecondPart);
                if (string.IsNullOrEmpty(json_data))
                {
                    return sZoneSecret;
                }

                Dictionary<string, string> dict = jsonParse<Dictionary<string, string>>(json_data);

                sZoneSecret = dict["secret"];
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));

            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetZoneSecret Exit"));

            if (!string.IsNullOrEmpty(sZoneSecret))
            {
                OnPremiseCache.Set<string>(cacheKey, sZoneSecret);
            }

            return sZoneSecret;
        }

        /// <summary>
        /// Loads the zone secret on first use. It reads the AES-encrypted TempData2 from the
        /// localhost config service and decrypts it with the pass phrase from
        /// GetPassPhraseFromRegistry. A null config throws into the catch and leaves the cached
        /// secret empty, so the next call retries. An empty TempData2 also leaves it empty, without
        /// logging.
        /// </summary>
        public static string GetZoneSecret()
        {
            if (string.IsNullOrEmpty(_zoneSecret))
            {
                try
                {
                    string encryptedSecret = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.Localhost, false, null, true).TempData2;

                    if (!string.IsNullOrEmpty(encryptedSecret))
                    {
                        _zoneSecret = DecryptKeyAES(encryptedSecret, GetPassPhraseFromRegistry());
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("GetZoneSecret() Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                    _zoneSecret = string.Empty;
                }
            }
            return _zoneSecret;
        }

        // Create a zone with the list of given services enabled
        public static string CreateOrUpdateZone(string zoneName, bool isStorageCenterEnabled, StorageProviderType providerType, bool isCifsEnabled,
            bool isSharePointEnabled, bool isFilePreviewingEnabled, bool isFileEditingEnabled, bool multiTenant = false)
        {
            // Thumbnail rendering and high concurrency are not arguments here. GetZoneServices
            // reads the thumbnail setting from the options, and high concurrency keeps its default
            // of false.
            string zoneServices = GetZoneServices(isStorageCenterEnabled, providerType, isCifsEnabled, isSharePointEnabled, isFilePreviewingEnabled, isFileEditingEnabled);
            LogManager.WriteLog(LogLevel.High, LogMessageType.Information, string.Format("OnPremise.CreateOrUpdateZone: ZoneServices: {0}", zoneServices));
            return CreateOrUpdateZone(zoneName, zoneServices, multiTenant);
        }

        /// <summary>
        /// Builds the comma-joined service list in a fixed order. The storage-zone entries appear
        /// only when isStorageCenterEnabled is true, and both WindowsAzure and AmazonS3 add
        /// "AzureStorageZone". For example, storage center on, Azure, thumbnails not disabled and
        /// previewing on give
        /// "StorageZone,SecureSCThumbnail,DirectToFile,AzureStorageZone,Preview". All flags off
        /// give an empty string.
        /// </summary>
        public static string GetZoneServices(bool isStorageCenterEnabled, StorageProviderType providerType, bool isCifsEnabled,
            bool isSharePointEnabled, bool isFilePreviewingEnabled, bool isFileEditingEnabled, bool isHighConcurrencyEnabled = false)
        {
            List<string> zoneServicesList = new List<string>();
            if (isStorageCenterEnabled)
            {
                zoneServicesList.Add("StorageZone");

                if (!V6Config.Get<StorageCenterOptions>().DisableThumbnailRendering)
                {
                    zoneServicesList.Add("SecureSCThumbnail");
                }

                zoneServicesList.Add("DirectToFile");

                if (providerType == StorageProviderType.WindowsAzure)
                {
                    zoneServicesList.Add("AzureStorageZone");
                }
                // For SC's S3-Compatible provider, we want to remain a Storage Zone
                else if (providerType == StorageProviderType.AmazonS3)
                {
                    zoneServicesList.Add("AzureStorageZone");
                }
            }

            if (isCifsEnabled)
            {
                zoneServicesList.Add("NetworkShareConnector");
            }

            if (isSharePointEnabled)
            {
                zoneServicesList.Add("SharepointConnector");
            }

            if (isFilePreviewingEnabled)
            {
                zoneServicesList.Add("Preview");
            }

            if (isFileEditingEnabled)
            {
                zoneServicesList.Add("Editing");
            }

            if(isHighConcurrencyEnabled)
            {
                zoneServicesList.Add("HighConcurrency");
            }
            

            return String.Join(",", zoneServicesList);
        }

        /// <summary>
        /// Maps the stored text settings onto the flag overload. Convert.ToBoolean accepts "true"
        /// or "false" in any case and treats null as false, but throws FormatException on other
        /// text such as "yes". A provider text that does not parse leaves the enum's default value.
        /// </summary>
        public static string GetZoneServices(StorageCenterConfig storageCenterConfig)
        {
            Enum.TryParse<StorageProviderType>(storageCenterConfig.StorageProvider, out var storageProviderType);
            
            return GetZoneServices(
                Convert.ToBoolean(storageCenterConfig.StorageCenterEnabled),
                storageProviderType,
                Convert.ToBoolean(storageCenterConfig.CIFSEnabled),
                Convert.ToBoolean(storageCenterConfig.SPEnabled),
                Convert.ToBoolean(storageCenterConfig.OnPremPreviewEnabled),
                Convert.ToBoolean(storageCenterConfig.OnPremEditingEnabled),
                Convert.ToBoolean(storageCenterConfig.HighConcurrencyEnabled)
            );
        }

        /// <summary>
        /// Sends only the service list and this assembly's Version, as a zone PATCH through
        /// UpdateZone.
        /// </summary>
        public static bool UpdateZoneServices(string zoneId, string zoneServices)
        {
            Dictionary<string, string> zoneInfo = new Dictionary<string, string>();
            zoneInfo.Add("ZoneServices", zoneServices);
            zoneInfo.Add("Version", Version);
            return UpdateZone(zoneId, zoneInfo);
        }

        /// <summary>
        /// PATCHes zoneInfo onto Zones(zoneId) without an auth id. Instead, the URL carries the
        /// zone id as a query parameter and goes through GetSignedUrl before it is registered with
        /// SetUrl. Success needs both a success status and a body that reads as a zone. A failed
        /// status sets lastErrorMsg to the reason phrase, any exception is logged, and both return
        /// false.
        /// </summary>
        public static bool UpdateZone(string zoneId, Dictionary<string, string> zoneInfo)
        {
            bool success;
            try
            {
                string baseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("OnPremise.UpdateZone: {0}", baseUrl));
                using (HttpClient httpClient = _meldaRixAuthService.CreateHttpClient(baseUrl, null))
                {
                    baseUrl = baseUrl + string.Format("/Zones({0})?zoneid={0}", zoneId);
                    string signedUrl = ProxyServiceHelpers.GetSignedUrl(baseUrl, true);
                    _proxyServiceHelpers.SetUrl(signedUrl);
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("OnPremise.UpdateZone: {0}", signedUrl));

                    using (HttpResponseMessage httpResponse = ProxyServiceHelpers.PatchRequest(httpClient, string.Empty, zoneInfo))
                    {
                        if (httpResponse.IsSuccessStatusCode)
                        {
                            MeldaRixApiV1Zone zone = httpResponse.Content.ReadAsAsync<MeldaRixApiV1Zone>().Result;
                            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("OnPremise.UpdateZone: SUCCESS ZoneId: {0}", zoneId));
                            success = true;
                        }
                        else
                        {
                            lastErrorMsg = httpResponse.ReasonPhrase;
                            LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.UpdateZone: Failed to update zone {0}: {1}", zoneId, httpResponse.ReasonPhrase));
                            success = false;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.UpdateZone: exception: {0} ", ex));
                success = false;
            }

            return success;

        }

        /// <summary>
        /// When the options hold a zone id, updates that zone with PATCH Zones(id). Otherwise
        /// creates a zone with POST Zones, adding ZoneType "Private" and, when requested,
        /// IsMultiTenant "true". On success the returned id comes from the response. On failure the
        /// configured id is returned unchanged, or an empty string when none was configured, so a
        /// failed update still looks like success to CreateOrJoinZone.
        /// </summary>
        public static string CreateOrUpdateZone(string zoneName, string zoneServicesList, bool multiTenant = false)
        {
            HttpClient httpClient = null;
            HttpResponseMessage httpResponse = null;

            string sZoneId = V6Config.Get<StorageCenterOptions>().ZoneId;

            try
            {
                string baseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
                httpClient = _meldaRixAuthService.CreateHttpClient(baseUrl, authID);
                baseUrl = baseUrl + "/Zones";
                if (!string.IsNullOrEmpty(sZoneId))
                {
                    baseUrl = baseUrl + string.Format("({0})", sZoneId);
                }


                _proxyServiceHelpers.SetUrl(baseUrl);

                Dictionary<string, string> zoneInfo = new Dictionary<string, string>();
                zoneInfo.Add("Name", zoneName);
                zoneInfo.Add("ZoneServices", zoneServicesList);
                zoneInfo.Add("Version", Version);

                // IsMultiTenant is sent only on creation, so an update through this method never
                // changes a zone's tenancy.
                if (string.IsNullOrEmpty(sZoneId) && multiTenant)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "Creating zone as multitenant");
                    zoneInfo.Add("IsMultiTenant", "true");
                }

                bool isCreateNew = string.IsNullOrEmpty(sZoneId);
                if (isCreateNew)
                {
                    ZoneType zoneType = ZoneType.Private;
                    zoneInfo.Add("ZoneType", zoneType.ToString());
                }

                httpResponse = isCreateNew ? ProxyServiceHelpers.PostRequest(httpClient, string.Empty, zoneInfo)
                            : ProxyServiceHelpers.PatchRequest(httpClient, string.Empty, zoneInfo);

                if (httpResponse.IsSuccessStatusCode)
                {
                    MeldaRixApiV1Zone zone = httpResponse.Content.ReadAsAsync<MeldaRixApiV1Zone>().Result;

                    sZoneId = zone.Id;
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Information, string.Format("OnPremise.CreateOrUpdateZone: Created ZoneId: {0}", sZoneId));
                }
                else
                {
                    lastErrorMsg = httpResponse.ReasonPhrase;
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.CreateOrUpdateZone() Failed to create or update zone {0}: {1}", zoneName, httpResponse.ReasonPhrase));
                }
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.CreateOrUpdateZone() exception: \n{0} \n{1} \n{2}", ex, ex.Message, ex.StackTrace));
            }
            finally
            {
                if (httpResponse != null)
                {
                    httpResponse.Dispose();
                }

                if (httpClient != null)
                {
                    httpClient.Dispose();
                }
            }

            return sZoneId;
        }

        /// <summary>
        /// Deletes through the zone.aspx form endpoint. Any non-empty response counts as success,
        /// because SendRequest returns an empty string for failed requests.
        /// </summary>
        public static bool DeleteZone(string zoneId)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::DeleteZone Enter"));

            string getAuthUrl = _meldaRixAuthService.GetMeldaRixUrl() + "zone.aspx";
            string strSecondPart = "op=delete&authid=" + authID + "&id=" + zoneId + "&fmt=" + _format;
            bool success = false;
            try
            {
                string response_data = SendRequest(getAuthUrl, strSecondPart);
                if (string.IsNullOrEmpty(response_data))
                {
                    return false;
                }

                success = true;
            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::DeleteZone Exit"));

            return success;
        }

        /// <summary>
        /// Returns the id of the first zone in the cached or fetched list whose name matches
        /// exactly and case-sensitively, for the requested tenancy; no match gives an empty string.
        /// Because GetZoneList caches, a zone created after the list was loaded is not found until
        /// that cache entry is replaced or removed.
        /// </summary>
        public static string GetZoneIdFromZoneName(string zoneName, bool multiTenant)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetZoneIdFromZoneName Enter"));

            List<Zone> zoneList = GetZoneList(multiTenant);

            Zone zone = zoneList.FirstOrDefault(x => x.Name.Equals(zoneName));

            return zone == null ? string.Empty : zone.Id;
        }
        #endregion

        public static string GetInternalIP()
        {
            string sInternalIP = string.Empty;
            try
            {
                IPAddress[] hostEntry = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                foreach (IPAddress ipAddress in hostEntry)
                {
                    if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        sInternalIP = ipAddress.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::GetInternalIP: {0}", sInternalIP));

            return sInternalIP;
        }

        /// <summary>
        /// Asks the queue service to create the copy queue and then the delete queue. An exception
        /// from the first request skips the second and returns false.
        /// </summary>
        public static bool CreateSystemQueues()
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateSystemQueues Enter"));
            try
            {
                //CreateCopyQueue
                QueueSvcHelpers.sendQSvcRequest("createQueue", "17CC9C70-0486-4D5E-BD25-42C6F8074482", null, "copy", "copy");


                //CreateDeleteQueue
                QueueSvcHelpers.sendQSvcRequest("createQueue", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", null, "delete", "delete");

                return true;

            }
            catch (System.Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Subfolders are appended by plain string concatenation with a leading separator. Existing
        /// folders are kept. After the folders, the copy and delete queues are created with the
        /// same ids as CreateSystemQueues.
        /// </summary>
        public static bool CreateStorageFolders(string storagePath)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateStorageFolders Enter"));

            if (string.IsNullOrEmpty(storagePath))
            {
                return false;
            }

            string sBaseFolder = storagePath;
            string sPath = string.Empty;

            // Create folder structure and add QSvc structure
            try
            {
                // For example, storagePath "D:\data" gives "D:\data\persistentstorage".
                // CreateDirectory also creates storagePath itself when it is missing.
                sPath = Path.DirectorySeparatorChar + "persistentstorage";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "uploadqueue";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "files";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "tokens";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "savedzips";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "splittemp";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "testtokens";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                sPath = Path.DirectorySeparatorChar + "resumableuploads";
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                // Folder for queue services
                sPath = Path.DirectorySeparatorChar + "Queue";
                // The queue service folder is created before the two queue requests below.
                if (!Directory.Exists(sBaseFolder + sPath))
                {
                    Directory.CreateDirectory(sBaseFolder + sPath);
                }

                //CreateCopyQueue
                QueueSvcHelpers.sendQSvcRequest("createQueue", "17CC9C70-0486-4D5E-BD25-42C6F8074482", null, "copy", "copy");

                //CreateDeleteQueue
                QueueSvcHelpers.sendQSvcRequest("createQueue", "97AB6A7A-19F3-42D9-8C3E-05FB306415D2", null, "delete", "delete");
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                return false;
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CreateStorageFolders Exit"));
            return true;
        }

        /// <summary>
        /// The old generation's state and status values live under this key (the one 009's
        /// StorageLocationSecurityPolicy reads); under Mono, in Mono's own registry.
        /// </summary>
        private const string StorageCenterRegistryKey = @"SOFTWARE\MeldaRix\StorageCenter";

        /// <summary>
        /// A value of the storage center key as text; defaultValue when the key or the value is absent.
        /// </summary>
        public static string getRegistryValue(string valueName, string defaultValue = "")
        {
            return new RegistryUtil().GetValue(StorageCenterRegistryKey, valueName, defaultValue);
        }

        /// <summary>
        /// Writes a text value to the storage center key, creating the key when it is absent; false when it cannot.
        /// </summary>
        public static bool setRegistryValue(string valueName, string value)
        {
            return new RegistryUtil().SetValue(StorageCenterRegistryKey, valueName, value ?? string.Empty);
        }

        /// <summary>
        /// Writes a text value to a sub-key of the storage center key (created when absent); false when it cannot.
        /// </summary>
        public static bool setRegistryValueWithinSubFolder(string subFolder, string valueName, string value)
        {
            return new RegistryUtil().SetValue(StorageCenterRegistryKey + @"\" + subFolder, valueName, value ?? string.Empty);
        }

        /// <summary>
        /// A restricted zone is one whose storage center config has the proxy service on. False when the
        /// config cannot be read.
        /// </summary>
        public static bool IsRZEnabled(ConfigServiceHelpers.ConfigServerType csType = ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer)
        {
            try
            {
                StorageCenterConfig storageCenterConfig = ConfigServiceHelpers.GetConfigfromCS(csType, false, null, true);
                // The text comparison ignores case, unlike the exact "true" tests in IsSPEnabled
                // and IsStorageCenterEnabled. The ?. operator turns a null config into false.
                return string.Equals(storageCenterConfig?.ProxyServiceEnabled, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise::IsRZEnabled Exception: {0}", ex));
                return false;
            }
        }

        /// <summary>
        /// Reads Proxy.IsEnabled from the options on every call. SendRequest and Send use the
        /// result to decide whether to attach the proxy.
        /// </summary>
        public static bool IsProxyConfigured()        
        {
            bool isProxyConfigured = V6Config.Get<StorageCenterOptions>().Proxy.IsEnabled;
            _logger.LogDebug($"Is Proxy configured: {isProxyConfigured}");
            return isProxyConfigured;
        }

        public static IWebProxy GetProxyObject()
        {
            return _proxyServiceHelpers.GetProxyObject();
        }

        /// <summary>
        /// Forwards to the parameterless overload.
        /// </summary>
        public static IWebProxy GetProxyObject(bool fromCache)
        {
            return GetProxyObject();
        }

        /// <summary>
        /// Loads XML from a URL. When the shared helper returns a proxy, the document is read
        /// through a WebClient that uses it; otherwise XmlDocument.Load fetches the URL directly.
        /// The choice rests on GetProxyObject returning non-null, not on IsProxyConfigured. Load
        /// errors reach the caller.
        /// </summary>
        public static XmlDocument LoadXmlDoc(string xmlUrl)
        {
            XmlDocument xmlDoc = new XmlDocument();
            var proxyHelper = _proxyServiceHelpers.GetProxyObject();
            if (proxyHelper != null)
            {
                using (var myClient = new WebClient())
                {
                    myClient.Proxy = proxyHelper;
                    xmlDoc.Load(myClient.OpenRead(xmlUrl));
                }
            }
            else
            {
                xmlDoc.Load(xmlUrl);
            }
            return xmlDoc;
        }

        /// <summary>
        /// Name, value and visibility of one zone storage setting, all held as strings.
        /// </summary>
        public class ZoneStorageConfig
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string IsPublic { get; set; }

            public ZoneStorageConfig(string _name, string _value, string _isPublic)
            {
                Name = _name;
                Value = _value;
                IsPublic = _isPublic;
            }
        }

        /// <summary>
        /// Ensures the keys file holds a "testNew" entry. Missing arguments fall back to the
        /// configured zone id, the pass phrase and the configured storage location; if any is still
        /// missing, the method returns false. When "testNew" reads empty, which includes an
        /// uninitialized or unreadable file, the zone id encrypted with the pass phrase is written
        /// under that name. A write failure returns false; an existing entry is left as it is.
        /// </summary>
        public static bool CheckKeysForUpdate(string ZoneID = null, string PassPhrase = null, string StorageLoc = null)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate Enter."));

            if (string.IsNullOrEmpty(ZoneID))
                ZoneID = V6Config.Get<StorageCenterOptions>().ZoneId;

            if (string.IsNullOrEmpty(PassPhrase))
                PassPhrase = GetPassPhraseFromRegistry();


            if (string.IsNullOrEmpty(StorageLoc))
                StorageLoc = V6Config.Get<StorageCenterOptions>().StorageLocation;

            if (string.IsNullOrEmpty(ZoneID) || string.IsNullOrEmpty(PassPhrase) || string.IsNullOrEmpty(StorageLoc))
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate: Invalid Param zoneID:{0} StorageLoc {1}", ZoneID, StorageLoc));

                return false;
            }

            if (string.IsNullOrEmpty(ReadKeyFromFile("testNew", StorageLoc, SCKeysFileName)))
            {
                // NOTE: this case will only happen once with SFUpdate - because we are upgrading from 2.0 to 3.0
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate: Test key does not exist in configuration file, try to add it.", StorageLoc));

                string testNew = OnPremise.EncryptKeyAES(ZoneID, PassPhrase);
                if (!OnPremise.StoreKeyOnDisk("testNew", testNew, StorageLoc, SCKeysFileName))
                {
                    // Error while trying to write key to file, so log and return.
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate: ERROR: Could not modify the configuration file: {0}", SCKeysFileName));

                    return false;
                }
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate: Test key updated in the configuration file."));
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.OnPremise::CheckKeysForUpdate Exit."));
            return true;
        }

        /// <summary>
        /// Decrypts a stored blob, or one chunk of it, into a new file and returns that file's
        /// path. The output goes into a fresh folder, files\recover-&lt;guid&gt; under
        /// StorageLocation, and is named after the input plus ".decrypt"; the caller is left with
        /// both the file and the folder. The key is derived from bucket, from the account and blob
        /// key joined by SFPathUtils.MakeKeyEncrPart, and from path.
        /// </summary>
        public static string DecryptFile(string path, string accountid, string bucket, string blobid, int currentChunk = 1, int noOfChunks = 1)
        {
            FileInfo originalFile = new FileInfo(path);
            // A new GUID folder per call keeps concurrent recoveries apart.
            string tempDir = System.IO.Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation , "files\\recover-" + System.Guid.NewGuid().ToString());
            string decryptedFile = System.IO.Path.Combine(tempDir, originalFile.Name + ".decrypt");
            Directory.CreateDirectory(tempDir);
            FileMode filemode = FileMode.Create;

            string key = string.Empty;

            // A chunk's position goes into the key. Blob "ab_cd" as chunk 2 of 3 gives
            // "ch_2_3_ab-cd", and a single-part blob gives "ab-cd". Underscores in the blob id
            // always become hyphens.
            if (noOfChunks > 1)
            {
                key = "ch_" + currentChunk.ToString() + "_" + noOfChunks.ToString() + "_" + blobid.Replace('_', '-');
            }
            else
            {
                key = blobid.Replace('_', '-');
            }

            byte[] byteKey = global::StorageCenter.Libraries.Encryption.CreateEncryptionKey(bucket, SFPathUtils.MakeKeyEncrPart(accountid,key), path);
            using (FileStream fsEncrypted = new FileStream(decryptedFile,filemode))
            {
                // Copies in 1 MiB (1048576-byte) blocks until Read returns 0.
                byte[] data = new byte[1048576];
                int bytesRead;
                using (var o = originalFile.OpenText())
                {
                    Stream origStream = o.BaseStream;
                    // The decrypting stream wraps the raw base stream of the input file, and
                    // GetEncryptionObject also receives path.
                    using (Stream cstreamr = global::StorageCenter.Libraries.Encryption.GetEncryptionObject(origStream, path, byteKey, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read))
                    {
                        while ((bytesRead = cstreamr.Read(data, 0, data.Length)) > 0)
                        {
                            fsEncrypted.Write(data, 0, bytesRead);
                        }
                    }
                }
            }

            return decryptedFile;
        }

        /// <summary>
        /// Encrypts a file to a new path next to the original: the original path plus the extension
        /// the encryption library chooses. FileMode.Create overwrites any earlier output, and the
        /// new path is returned. The key and chunk naming are built the same way as in DecryptFile.
        /// </summary>
        public static string EncryptFile(string path, string accountid, string bucket, string blobid, int currentChunk = 1, int noOfChunks = 1)
        {
            string ext = global::StorageCenter.Libraries.Encryption.GetEncryptedFileExtensionToUse();
            if (string.IsNullOrEmpty(ext))  // Users want zones to be unencrypted if they have no key
            {
                // With no extension, the original path comes back and nothing is written.
                return path;
            }
            FileInfo originalFile = new FileInfo(path);
            FileMode filemode = FileMode.Create;
            string encryptedFilePath;
            string key = string.Empty;
            if (noOfChunks > 1)
            {
                key = "ch_" + currentChunk.ToString() + "_" + noOfChunks.ToString() + "_" + blobid.Replace('_', '-');
            }
            else
            {
                key = blobid.Replace('_', '-');
            }

            byte[] byteKey = global::StorageCenter.Libraries.Encryption.CreateEncryptionKey(bucket, SFPathUtils.MakeKeyEncrPart(accountid,key), path);

            byte[] data = new byte[1048576];
            int bytesRead;
            encryptedFilePath = path + ext;
            using (var o = originalFile.OpenText())
            {
                Stream origStream = o.BaseStream;
                using (FileStream fsEncrypted = new FileStream(encryptedFilePath, filemode))
                {
                    // The nested usings dispose the encrypting stream before the output file
                    // stream.
                    using (Stream cstream = global::StorageCenter.Libraries.Encryption.GetDefaultEncryptionStream(fsEncrypted, byteKey, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Write))
                    {
                        while ((bytesRead = origStream.Read(data, 0, data.Length)) > 0)
                        {
                            cstream.Write(data, 0, bytesRead);
                        }
                    }
                }
            }

            return encryptedFilePath;
        }
        /// <summary>
        /// Posts the XML with a 900000 ms (fifteen-minute) timeout and no session cookie.
        /// </summary>
        public static string Send(string url, string xmlMessage)
        {
            return Send(url, xmlMessage, null, 900000);
        }

        public static string SendWithSessionCookie(string url, string xmlMessage, string sessionCookie)
        {
            return Send(url, xmlMessage, sessionCookie, 900000);
        }

        /// <summary>
        /// POSTs UTF-8 XML as text/xml and returns the response body. Unlike SendRequest, this
        /// method catches nothing: network errors and non-success statuses thrown by GetResponse
        /// reach the caller. A session cookie, when given, is sent as ASP.NET_SessionId, scoped to
        /// the URL's host and the path "/".
        /// </summary>
        private static string Send(string url, string xmlMessage, string sessionCookie, int timeout)
        {
            byte[] xmlMessageBytes = System.Text.Encoding.UTF8.GetBytes(xmlMessage);
            var request = (HttpWebRequest)WebRequest.Create(url);

            if (IsProxyConfigured())
            {
                request.Proxy = _proxyServiceHelpers.GetProxyObject();
            }

            request.Method = "POST";
            request.ContentType = "text/xml";
            request.ContentLength = xmlMessageBytes.Length;
            request.Timeout = timeout;

            if (!string.IsNullOrEmpty(sessionCookie))
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(new Cookie("ASP.NET_SessionId", sessionCookie, "/", new Uri(url).Host));
            }

            using (Stream outputStream = request.GetRequestStream())
            {
                outputStream.Write(xmlMessageBytes, 0, xmlMessageBytes.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var reader = new StreamReader(response.GetResponseStream());
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Serializes the log entry with AuthenticatedXml.Create and posts it with the default
        /// timeout.
        /// </summary>
        public static string Send(string url, MeldaRixDownloadLog logInfo)
        {
            string xmlMessage = AuthenticatedXml.Create(logInfo, typeof(MeldaRixDownloadLog));
            return Send(url, xmlMessage);
        }

        /// <summary>
        /// Builds a domain context bound with the service account and returns an unsaved
        /// UserPrincipal with SamAccountName set, which callers can use as a query example.
        /// Creating the context can throw, for instance when the domain cannot be reached; the
        /// error is logged and rethrown. The caller owns disposal of the returned principal.
        /// </summary>
        public static UserPrincipal GetUserPrincipal(string domain, string username, string serviceAccountUsername, string serviceAccountPassword)
        {
            try
            {
                var principalContext = new PrincipalContext(ContextType.Domain, domain, serviceAccountUsername, serviceAccountPassword);
                var user = new UserPrincipal(principalContext);
                user.SamAccountName = username;
                return user;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("OnPremise.OnPremise() Exception in GetUserPrincipalException: {0}", ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Same as the other overload, but binds with the process identity instead of service
        /// account credentials.
        /// </summary>
        public static UserPrincipal GetUserPrincipal(string domain, string username)
        {
            try
            {
                var principalContext = new PrincipalContext(ContextType.Domain, domain);
                var user = new UserPrincipal(principalContext);
                user.SamAccountName = username;
                return user;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("OnPremise.OnPremise() Exception in GetUserPrincipalException: {0}", ex.Message));
                throw;
            }
        }

        public static string GetUserPropertyFromDomainController(IEnumerable<string> domainControllers, string sAMAccountName, string propertyName)
        {
            string stValue = null;
            int count = domainControllers.Count();
            for (int index = 0; index < count; index++)
            {
                string dcURl = string.Format("WinNT://{0}/{1},user", domainControllers.ElementAt(index), sAMAccountName);
                try
                {
                    // Binding happens lazily when Properties is read, so connection errors surface
                    // inside this try.
                    using (DirectoryEntry user = new DirectoryEntry(dcURl))
                    {
                        var propValue = user.Properties[propertyName];
                        // An unset property returns null straight away; the remaining controllers
                        // are not tried.
                        return propValue == null || propValue.Value == null ? stValue : propValue.Value.ToString();
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Warning, string.Format("GetUserPropertyFromDomainController(): Failed to get '{0}' from '{1}'{2}{3}", propertyName, dcURl, Environment.NewLine, ex));
                    if (index == count - 1)
                        throw;
                }
            }

            return stValue;
        }

        public static bool ValidateDomainConfiguration(ref string errorMessage, string username, string password, bool usingExistingConfig = false)
        {
            UserPrincipal user = null;
            try
            {
                string domain = null, user_n = null;
                var arr = username.Split(new char[] { '\\', '@' });
                if (arr.Length != 2 || string.IsNullOrEmpty(arr[0])|| string.IsNullOrEmpty(arr[1]))
                {
                    errorMessage += "Invalid domain username format. Please provide the username in down-level logon format or UPN format";
                    return false;
                }

                domain = username.Contains('\\') ? arr[0] : arr[1];
                user_n = username.Contains('@') ? arr[0] : arr[1];

                user = GetUserPrincipal(domain, user_n, username, password);
            }
            catch (Exception ex)
            {
                if (usingExistingConfig)
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("OnPremise.OnPremise() Exception in ValidateDomainConfiguration. The existing service account credentials might have expired. Please check the AD credentials. Exception: {0}", ex.Message));

                errorMessage += ex.Message;
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, string.Format("OnPremise.OnPremise() Exception in getting version: {0}", ex.Message));
                return false;
            }
            finally
            {
                if (user != null)
                    user.Dispose();
            }

            return true;
        }

        public static string NormalizeSecureUrl(string address)
        {
            address = address.ToLower();

            if (address.StartsWith("https://") || address.StartsWith("http://"))
            {
                return address;
            }

            return "https://" + address;
        }

        /// <summary>
        /// Searches each domain controller in turn over LDAP for the escaped sAMAccountName and
        /// returns its "mail" value. Credentials are used only when both are given. Where no user
        /// matches, FindOne returns null and the next call fails; that error is logged and the next
        /// controller is tried. The last controller's failure is rethrown, and an empty list
        /// returns an empty string.
        /// </summary>
        private static string GetEmailFromDomainController(IEnumerable<string> domainControllers, string sAMAccountName, string serviceAccountUsername = null, string serviceAccountPassword = null)
        {
            string stValue = string.Empty;
            int count = domainControllers.Count();
            for (int index = 0; index < count; index++)
            {
                var dc = "LDAP://" + domainControllers.ElementAt(index);
                try
                {
                    using (var entry = serviceAccountUsername != null && serviceAccountPassword != null ?
                        new DirectoryEntry(dc, serviceAccountUsername, serviceAccountPassword) : new DirectoryEntry(dc))
                    {
                        // The account name is escaped before it goes into the filter, so special
                        // characters match literally instead of changing the query.
                        using (var searcher = new DirectorySearcher(entry, string.Format("(&(sAMAccountName={0}))", EscapeLdapFilterValue(sAMAccountName))))
                        {
                            using (var user = searcher.FindOne().GetDirectoryEntry())
                            {
                                var propValue = user.Properties["mail"];
                                // An unset mail value returns an empty string from this
                                // controller; the remaining controllers are not tried.
                                return propValue == null || propValue.Value == null ? stValue : propValue.Value.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Warning, string.Format("GetEmailFromDomainController(): Failed to get email address for '{0}' from '{1}'{2}{3}", sAMAccountName, dc, Environment.NewLine, ex));
                    if (index == count - 1)
                        throw;
                }
            }

            return stValue;
        }

        /// <summary>
        /// Escapes the filter metacharacters backslash, asterisk, parentheses and NUL as a
        /// backslash plus two hex digits: "a*b(c)" becomes "a\2ab\28c\29". Null or empty input is
        /// returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        public static bool GetEmailIdFromADContext(out string emailAddress, string username, bool doImpersonate = false)
        {
            emailAddress = string.Empty;

            UserPrincipal user = null;
            try
            {
                var arr = username.Split('\\');
                var domain = arr[0]; 
                var user_n = arr[1].Split('@')[0];
                var domainControllers = Configuration.DomainControllers;
                if (domainControllers.Count() > 0)
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "GetEmailIdFromADContext(): No AD username/password data found. Querying AD as the default identity.");
                    emailAddress = GetEmailFromDomainController(domainControllers, user_n);
                }
                else
                {
                    LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "GetEmailIdFromADContext(): No AD username/password data found. Querying AD as the default identity.");
                    user = GetUserPrincipal(domain, user_n);
                    // The unsaved principal, with only SamAccountName set, serves as the query
                    // example, so the search matches on that name.
                    var search = new PrincipalSearcher(user) { QueryFilter = user };
                    var up = search.FindOne() as UserPrincipal;
                    emailAddress = up != null ? up.EmailAddress : string.Empty;
                }

            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, "GetEmailIdFromADContext() Exception: " + ex.Message + "\nTrace: " + ex.StackTrace);
                return false;
            }
            finally
            {
                if (user != null)
                    user.Dispose();
            }

            if (string.IsNullOrEmpty(emailAddress))
            {
                LogManager.WriteLog(LogLevel.Normal, LogMessageType.Error, "GetEmailIdFromADContext() email id not found.");
                return false;
            }
            LogManager.WriteLog(LogLevel.Normal, LogMessageType.Information, "GetEmailIdFromADContext() email: " + emailAddress);
            return true;
        }

        /// <summary>
        /// Reads the shared cache only when fromCache is true; false returns null so the caller
        /// fetches afresh. T must be a reference type so that a miss can be null.
        /// </summary>
        internal static T GetCachedValueUtil<T>(string cacheKey, bool fromCache) where T : class
        {
            if (fromCache)
            {
                return OnPremiseCache.Get<T>(cacheKey);
            }

            return null;
        }

        /// <summary>
        /// Checks if the OnPrem app has the required permissions to perform read/write operations on the StorageLocation.
        /// </summary>
        /// <returns></returns>
        public static bool CheckFilePermissions(bool checkIfStorageCenterConfigured = true)
        {
            // Probes the storage location by writing a uniquely named test file, reading it back,
            // overwriting it, reading it again, and then deleting it. If requested, the method
            // first checks against the localhost config service; a storage center that is not
            // configured returns true without touching the disk. A missing location or storage
            // center id returns false, as does any exception or a failed delete.
            bool success = true;

            string filePath = null;

            try
            {
                if (checkIfStorageCenterConfigured && !IsStorageCenterConfigured(ConfigServiceHelpers.ConfigServerType.Localhost))
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "OnPremise.CheckFilePermissions(): StorageCenter is not configured. Skipping permissions check.");
                    return success;
                }

                var storageLocation = V6Config.Get<StorageCenterOptions>().StorageLocation;
                var scid = V6Config.Get<StorageCenterOptions>().StorageCenterId;

                if (string.IsNullOrWhiteSpace(storageLocation))
                {
                    success = false;
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "OnPremise.CheckFilePermissions(): Failed to read StorageLocation");
                }

                if (string.IsNullOrWhiteSpace(scid))
                {
                    success = false;
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "OnPremise.CheckFilePermissions(): Failed to read StorageCenterId");
                }

                if (success)
                {
                    // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each check its
                    // own file name.
                    var newGuid = Guid.NewGuid().ToString("N");
                    // The test file is created inside StorageLocation, with or without a
                    // trailing path separator on that value.
                    filePath = Path.Combine(storageLocation, $"ConfigTest-{scid}-{newGuid}.txt");

                    using (StreamWriter writer = new StreamWriter(filePath, false))
                    {
                        writer.Write("SCTest");
                        writer.Flush();
                    }

                    string output = null;
                    using (var reader = new System.IO.StreamReader(filePath))
                    {
                        output = reader.ReadToEnd();
                    }

                    // string.Compare with true ignores case, so "sctest" read back would also
                    // pass.
                    if (string.Compare(output, "SCTest", true) != 0)
                    {
                        success = false;
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "OnPremise.CheckFilePermissions(): Value written to the file did not match the value read.");
                    }
                }

                // The overwrite step runs only when the first round trip passed, and it checks
                // that an existing file can be replaced, not just created.
                if (success && filePath != null)
                {
                    using (StreamWriter writer = new StreamWriter(filePath, false))
                    {
                        writer.Write("SCTest Modified");
                        writer.Flush();
                    }

                    string output = null;
                    using (var reader = new System.IO.StreamReader(filePath))   
                    {
                        output = reader.ReadToEnd();
                    }

                    if (string.Compare(output, "SCTest Modified", true) != 0)
                    {
                        success = false;
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "OnPremise.CheckFilePermissions(): Modified value written to the file did not match the value read.");
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"OnPremise.CheckFilePermissions(): {ex.Message}");
            }
            finally
            {
                // Deletion runs whenever the path was built, even after a failed check, and a
                // delete error also marks the check failed.
                if (filePath != null)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        LogManager.WriteLog(LogLevel.High, LogMessageType.Error, $"OnPremise.CheckFilePermissions(): Failed to delete file: {ex.Message}");
                    }
                }
            }

            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, $"OnPremise.CheckFilePermissions(): Error={!success}.");

            return success;
        }
    }
}
