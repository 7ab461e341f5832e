/*
 * Computes an HMAC-SHA256 signature for config-service requests and supplies the header names and
 * nonce used to send it. Sign and SignForZone hash the raw body first. Those two, and the
 * hash-taking overloads, all reach SignHashCore. SignHashCore builds a newline-joined payload of
 * the protocol tag, an optional zone ID, the method, the path and query, the timestamp, the nonce
 * and the Base64 body hash. It signs that payload with a key that PBKDF2 derives from a passphrase
 * and the nonce. If no passphrase can be found, even from
 * StorageCenter.OnPremise.GetPassPhraseFromRegistry, the result is null.
 */
using MeldaRix.Libraries;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.ConfigService
{
    public static class ConfigServiceRequestSignature
    {
        public const string TimestampHeader = "X-Szc-Timestamp";
        public const string NonceHeader = "X-Szc-Nonce";
        public const string SignatureHeader = "X-Szc-Signature";

        private const string Protocol = "SZC-CONFIG-V2";

        /// <summary>
        /// Hashes the whole body with SHA-256 and signs without a zone; a null body makes
        /// ComputeHash throw ArgumentNullException.
        /// </summary>
        public static string Sign(string method, string pathAndQuery, byte[] body, long timestamp, string nonce, string passPhrase = null)
        {
            byte[] bodyHash;
            using (var sha256 = SHA256.Create())
            {
                bodyHash = sha256.ComputeHash(body);
            }

            return SignHash(method, pathAndQuery, bodyHash, timestamp, nonce, passPhrase);
        }

        public static string SignHash(string method, string pathAndQuery, byte[] bodyHash, long timestamp, string nonce, string passPhrase = null)
        {
            return SignHashCore(method, pathAndQuery, bodyHash, timestamp, nonce, passPhrase, zoneId: null);
        }

        public static string SignForZone(string method, string pathAndQuery, byte[] body, long timestamp, string nonce, string passPhrase, string zoneId)
        {
            byte[] bodyHash;
            using (var sha256 = SHA256.Create())
            {
                bodyHash = sha256.ComputeHash(body);
            }

            return SignHashForZone(method, pathAndQuery, bodyHash, timestamp, nonce, passPhrase, zoneId);
        }

        /// <summary>
        /// Payload fields are separated by '\n', so a zone ID with CR or LF could shift the fields
        /// that follow it; such IDs and blank ones are rejected before signing.
        /// </summary>
        public static string SignHashForZone(string method, string pathAndQuery, byte[] bodyHash, long timestamp, string nonce, string passPhrase, string zoneId)
        {
            if (string.IsNullOrWhiteSpace(zoneId) || zoneId.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                throw new ArgumentException("A valid zone ID is required.", nameof(zoneId));
            }

            return SignHashCore(method, pathAndQuery, bodyHash, timestamp, nonce, passPhrase, zoneId);
        }

        private static string SignHashCore(string method, string pathAndQuery, byte[] bodyHash, long timestamp, string nonce, string passPhrase, string zoneId)
        {
            // Exactly 32 bytes is required because that is the SHA-256 output length; a hash from
            // another algorithm is refused here.
            if (bodyHash == null || bodyHash.Length != 32)
            {
                throw new ArgumentException("A SHA-256 body hash is required.", nameof(bodyHash));
            }

            // A null, empty or whitespace passphrase counts as absent and is replaced by the
            // registry value.
            passPhrase = string.IsNullOrWhiteSpace(passPhrase) ? StorageCenter.OnPremise.GetPassPhraseFromRegistry() : passPhrase;
            if (string.IsNullOrWhiteSpace(passPhrase))
            {
                // Callers get null rather than an exception when no key material exists.
                return null;
            }

            // The salt contains the nonce, so each nonce yields a different derived key (PBKDF2,
            // HMAC-SHA256, 10000 iterations, 32 bytes); verifiers must use the same nonce to
            // reproduce it.
            var salt = Encoding.UTF8.GetBytes($"{Protocol}\n{nonce}");
            var derivedKey = KeyDerivation.Pbkdf2(passPhrase, salt, KeyDerivationPrf.HMACSHA256, 10000, 32);

            // The zone ID is optional only for backwards-compatible verification of pre-rollout,
            // unzoned StorageCenter traffic. Zoned StorageCenter requests must always sign the
            // resolved zone ID because the request carries no explicit zone ID header.
            var payload = zoneId == null
                ? string.Join("\n", Protocol, method.ToUpperInvariant(), pathAndQuery, timestamp.ToString(CultureInfo.InvariantCulture), nonce, Convert.ToBase64String(bodyHash))
                : string.Join("\n", Protocol, zoneId, method.ToUpperInvariant(), pathAndQuery, timestamp.ToString(CultureInfo.InvariantCulture), nonce, Convert.ToBase64String(bodyHash));

            using var hmac = new HMACSHA256(derivedKey);
            // The signature is the Base64 HMAC over the UTF-8 payload; a 32-byte MAC becomes 44
            // Base64 characters.
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        public static string NewNonce()
        {
            var buffer = new byte[32];
            using var random = RandomNumberGenerator.Create();
            random.GetBytes(buffer);
            // BitConverter gives "AB-CD-..." for the 32 random bytes; dropping dashes and
            // lowercasing leaves 64 hex characters.
            return BitConverter.ToString(buffer).Replace("-", "").ToLowerInvariant();
        }
    }
}
