/*
 * Static configuration and encoding helpers for the connector. They read appSettings from the
 * application's web.config and convert base64 IDs to and from a form with no '/', '+' or '='
 * characters. They also report the SharePoint read and write flags from the config service and
 * copy strings into a SecureString. The decrypted SharePoint encryption key is held in a static
 * property shared by all callers, and only the first call with an empty value fetches and decrypts
 * it. The protected constructor blocks direct instantiation while still allowing subclasses.
 */
using System;
using System.Configuration;
using System.Security;
using System.Security.Principal;
using System.Web.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;

namespace SharePointConnector.Util
{
    public class OnPremise
    {
        private static readonly ILogger<OnPremise> _logger = new SzcLogger<OnPremise>();

        /// <summary>
        /// Publicly settable, so assigning a non-empty value makes GetEncryptionKey return it
        /// without any lookup.
        /// </summary>
        public static string _encryptionKey { get; set; } = string.Empty;

        public const string TestString = "SZConnectorTest";

        protected OnPremise()
        {
        }

        /// <summary>
        /// Returns an empty string when the key is absent or the configuration cannot be opened;
        /// errors are logged, not thrown.
        /// </summary>
        public static string ReadFromConfigFile(string key)
        {
            _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Enter");
            string result = string.Empty;
            try
            {
                System.Configuration.Configuration configuration = WebConfigurationManager.OpenWebConfiguration("~");
                if (configuration.AppSettings.Settings[key] != null)
                {
                    result = configuration.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
            }
            _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Exit");
            return result;
        }

        /// <summary>
        /// For example, "a+b/c==" becomes "a-b!c__"; DecodeId maps those characters back after
        /// unescaping.
        /// </summary>
        public static string EncodeId(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return String.Empty;
            }
            return Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
        }

        public static string DecodeId(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
            {
                return String.Empty;
            }
            encodedBase64 = Uri.UnescapeDataString(encodedBase64);
            return encodedBase64.Replace('!', '/').Replace('-', '+').Replace('_', '=');
        }

        public static string GetEncryptionKey()
        {
            
            // A null or empty decrypted result leaves the cache empty, so the next call repeats
            // the lookup.
            if (string.IsNullOrEmpty(_encryptionKey))
            {
                string encryptionString = MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.GetSharePointEncryptionKey(ConfigServiceHelpers.ConfigServerType.System);
                string passPhrase = MeldaRix.Libraries.StorageCenter.OnPremise.GetPassPhraseFromRegistry();
                _encryptionKey = MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance.DecryptFromBase64(encryptionString, passPhrase);
            }
            return _encryptionKey;
        }
        
        /// <summary>
        /// The comparison ignores case, and a missing config or flag yields false.
        /// </summary>
        public static bool IsSPReadEnabled() => 
            MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.GetSharePointConfigfromCS(ConfigServiceHelpers.ConfigServerType.System, true)?.ReadEnabled?.ToLower() == "true";

        public static bool IsSPWriteEnabled() => 
            MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.GetSharePointConfigfromCS(ConfigServiceHelpers.ConfigServerType.System, true)?.WriteEnabled?.ToLower() == "true";

        /// <summary>
        /// Null or empty input gives an empty SecureString. It is not made read-only, and the
        /// caller owns its disposal.
        /// </summary>
        public static SecureString ToSecureString(string str)
        {
            SecureString secureString = new SecureString();
            if (!string.IsNullOrEmpty(str))
            {
                var characters = str;
                foreach (var c in characters)
                {
                    secureString.AppendChar(c);
                }
            }
            return secureString;
        }
    }
}
