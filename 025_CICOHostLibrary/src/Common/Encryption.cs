/*
 * Wraps two string operations: reversing platform data protection on base64 text, and producing a
 * base64 HMAC-SHA256 digest.
 */
using MeldaRix.Libraries;
using MeldaRix.Libraries.Security;
using MeldaRix.StorageCenter.Common.Security;
using log4net;
using System;
using System.Security.Cryptography;
using System.Text;

namespace CICOHostLibrary.Common
{
    public class Encryption : IEncryption
    {
        private static ILog log = LogManager.GetLogger(typeof(Encryption));
        public string Unprotect(string encryptedString)
        {
            log.Debug("Enter");
            // Null or empty input is rejected before it reaches the platform unprotect call.
            if (string.IsNullOrEmpty(encryptedString))
            {
                throw new ArgumentException("Encrypted string is null or empty");
            }
            return PlatformEncryption.UnprotectBase64(encryptedString);
        }

        public string GenerateHash(string data, string secret)
        {
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(secret))
            {
                throw new ArgumentException("Data or secret is null or empty");
            }
            log.Debug($"Enter - Data to hash: {data}");
            // The secret must itself be base64. Its decoded bytes are the HMAC key and the data is
            // hashed as UTF-8, so the 32-byte digest comes back as a 44-character base64 string.
            HMACSHA256 hashAlgorithm = new HMACSHA256(Convert.FromBase64String(secret));
            String hash = Convert.ToBase64String(hashAlgorithm.ComputeHash(new UTF8Encoding().GetBytes(data)));
            log.Debug($"Exit - Returning Hash: {hash}");
            return hash;
        }
    }
}
