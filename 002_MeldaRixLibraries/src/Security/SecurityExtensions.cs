/*
 * Converts secrets between PlatformEncryption protection and EncryptionService encryption. The
 * EncryptionService key is the StorageCenterOptions TempData1 value, which is itself
 * platform-protected and is unprotected on every call. Both directions return null when the input
 * or that configured key is empty. The reverse direction returns the caller's original protected
 * string when it still unprotects to the same plaintext. The CIFSConfig overload converts its
 * TempData3 and TempData4 fields in place.
 */
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;
using WindowsPlatformEncryption = MeldaRix.StorageCenter.Common.Security.PlatformEncryption;

namespace MeldaRix.Libraries.Security
{
    public static class SecurityExtensions
    {
        public static string FromDPAPIToAes(this string value)
        {
            if (value.HasNoValue())
            {
                return null;
            }
            var key = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().TempData1;
            if (key.HasNoValue())
            {
                return null;
            }
            // The key and the value both arrive as platform-protected base64, so each is
            // unprotected first and EncryptionService receives the plaintext and the raw key.
            var decryptedKey = WindowsPlatformEncryption.UnprotectBase64(key);
            var decryptedValue = WindowsPlatformEncryption.UnprotectBase64(value);
            return EncryptionService
                .Instance
                .EncryptToBase64(decryptedValue, decryptedKey);
        }

        public static string FromAesToDPAPI(this string value, string originalDPAPIValue)
        {
            if (value.HasNoValue())
            {
                return null;
            }
            var key = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().TempData1;
            if (key.HasNoValue())
            {
                return null;
            }
            var decryptedKey = WindowsPlatformEncryption.UnprotectBase64(key);
            var decryptedValue = EncryptionService
                .Instance
                .DecryptFromBase64(value, decryptedKey);

            // if original DPAPI value was not replaced, no need to update it
            if (originalDPAPIValue.HasValue())
            {
                // An exception while unprotecting the original is only logged, and control falls
                // through to re-protecting the decrypted value, so the conversion still succeeds.
                try
                {
                    // Returning the original string keeps the stored value identical when the
                    // plaintext has not changed, instead of replacing it with a freshly protected
                    // string.
                    if (WindowsPlatformEncryption.UnprotectBase64(originalDPAPIValue) == decryptedValue)
                    {
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, 
                            "FromAesToDPAPI: DPAPI encrypted value is not changed.");
                        return originalDPAPIValue;
                    }
                }
                catch
                {
                    LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information,
                        "FromAesToDPAPI: Original value could not be decrypted.");
                }
            }

            return WindowsPlatformEncryption.ProtectBase64(decryptedValue);
        }

        public static MeldaRix.StorageCenter.Common.Configuration.CIFSConfig FromDPAPIToAes(this MeldaRix.StorageCenter.Common.Configuration.CIFSConfig value)
        {
            // Mutates and returns the same instance, so a null config throws here. An empty
            // TempData3 or TempData4 comes back as null, not as an empty string.
            value.TempData3 = value.TempData3.FromDPAPIToAes();
            value.TempData4 = value.TempData4.FromDPAPIToAes();
            return value;
        }

        public static string FromDPAPI(this string value)
        {
            // Unlike the conversions above, null or empty input yields string.Empty rather than
            // null, and no configured key is needed.
            return string.IsNullOrEmpty(value) ? string.Empty : WindowsPlatformEncryption.UnprotectBase64(value);
        }
    }
}
