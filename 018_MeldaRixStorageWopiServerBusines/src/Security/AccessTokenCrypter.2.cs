/*
 * Wraps a WopiEncryption instance with a fixed secret, so callers supply only the token text and
 * the salt. Encrypt passes its result straight through. Decrypt turns any failure into a null
 * result plus a log entry instead of an exception.
 */
using System;
using System.Security.Cryptography;
using MeldaRix.Storage.Wopi.Models.Auth;
using log4net;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public class AccessTokenCrypter : IAccessTokenCrypter
    {
        private readonly string _secret;
        private static readonly ILog _log = LogManager.GetLogger(typeof(AccessTokenCrypter));

        private readonly WopiEncryption _wopiEncryption = new WopiEncryption();

        public AccessTokenCrypter(string secret)
        {
            // A null secret fails here at construction rather than on the first encrypt or decrypt
            // call.
            _secret = secret ?? throw new ArgumentNullException(nameof(secret));
        }

        public string Decrypt(string accessToken, string salt, string itemId = null)
        {
            string result = null;

            try
            {
                result = _wopiEncryption.DecodeData(accessToken, salt, _secret);
            }
            catch (CryptographicException exc)
            {
                // Cryptographic failures are logged at Info and other exceptions at Error with the
                // full stack; in both cases null is returned, and itemId only labels the log line.
                _log.Info("Cryptographic exception from main crypter for ID " + itemId + ": " + exc.Message);
            }
            catch (Exception e)
            {
                _log.Error("Exception in Decrypt for ID " + itemId + ": " + e.ToString());
            }

            return result;
        }

        public string Encrypt(string token, string salt)
        {
            return _wopiEncryption.EncodeData(token, salt, _secret);
        }
    }
}
