/*
 * Helpers for an on-premise deployment: reading one appSettings value from the web application's
 * root configuration, turning base64 ids into URL-friendly text and back, obtaining a decrypted
 * encryption key, and copying strings into a SecureString. The key is decrypted on the first call
 * that finds the cache empty, and later calls return the cached value from the shared static
 * property.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Security.Cryptography;
using System.Configuration;
using System;
using System.Security;
using System.Web.Configuration;

namespace DocumentumConnector.Util
{
    public static class OnPremise
    {
        public static string _encryptionKey { get; set; } = string.Empty;

        public const string TestString = "SZConnectorTest";

        public static string ReadFromConfigFile(string key)
        {
            LogManager.WriteLog1(LogLevel.Medium, LogMessageType.Debug, "StorageCenter.OnPremise::ReadFromConfigFile Enter");
            string value = string.Empty;
            // Any failure while opening or reading the configuration is logged and swallowed, so
            // callers get an empty string both for a missing key and for an error.
            try
            {
                System.Configuration.Configuration webConfig =
                       WebConfigurationManager.OpenWebConfiguration("~");
                if (webConfig.AppSettings.Settings[key] != null)
                {
                    value = webConfig.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Off, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
            }
            LogManager.WriteLog1(LogLevel.Medium, LogMessageType.Debug, "StorageCenter.OnPremise::ReadFromConfigFile Exit");
            return value;
        }

        public static string EncodeId(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            // Example: "a+b/c=" becomes "a-b!c_". The swaps keep '+', '/' and '=' out of the id,
            // and DecodeId reverses them.
            return Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
        }

        public static string DecodeId(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
            {
                return string.Empty;
            }
            // Unescaping runs before the character swaps, so percent-escaped input is restored
            // first and then mapped back to base64.
            encodedBase64 = Uri.UnescapeDataString(encodedBase64);
            return encodedBase64.Replace('!', '/').Replace('-', '+').Replace('_', '=');
        }

        public static string GetEncryptionKey()
        {
            // The config service lookup, the registry passphrase read and the decryption happen
            // only while no key is cached.
            if (string.IsNullOrEmpty(_encryptionKey))
            {
                string key = ConfigServiceHelpers.GetSharePointEncryptionKey(ConfigServiceHelpers.ConfigServerType.StorageZones);
                string passPhrase = MeldaRix.Libraries.StorageCenter.OnPremise.GetPassPhraseFromRegistry();
                _encryptionKey = EncryptionService.Instance.DecryptFromBase64(key, passPhrase);
            }
            return _encryptionKey;
        }

        public static SecureString ToSecureString(string str)
        {
            SecureString secure = new SecureString();
            // Null or empty input yields an empty SecureString rather than null.
            if (!string.IsNullOrEmpty(str))
            {
                foreach (char c in str)
                {
                    secure.AppendChar(c);
                }
            }
            return secure;
        }
    }
}
