/*
 * Checks an incoming access token by splitting it into salt and ciphertext and decrypting it with
 * the injected crypter. The token passes when decryption yields non-empty text, which is returned
 * through the out parameter. Utils.IsPartialAccessToken picks one of two layouts: full tokens
 * carry a random lead-in before the salt, and partial ones carry a four-character separator after
 * it. A rejected token returns false with an empty out value.
 */
using System;
using MeldaRix.Storage.Wopi.Models.Auth;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using log4net;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public class AccessTokenValidator : IAccessTokenValidator
    {
        private readonly IConfig _config;
        private readonly IUtils _utils;
        private readonly IAccessTokenCrypter _crypter;

        private static readonly ILog _log = LogManager.GetLogger(typeof(AccessTokenValidator));

        public AccessTokenValidator(IConfig config, IAccessTokenCrypter crypter)
        {
            _config = config;
            _utils = new Utils(_config);
            _crypter = crypter ?? throw new ArgumentNullException(nameof(crypter));
        }

        public bool IsAccessTokenValid(string accessToken, string itemId, out string decryptedToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                _log.Error("AccessToken received from the client is null. Id: " + itemId);
                decryptedToken = string.Empty;
                return false;
            }
            // Query and form decoding turn '+' into a space, so spaces are turned back into '+'
            // before the ciphertext is sliced.
            if (accessToken.Contains(" "))
            {
                _log.Info("Id: " + itemId + ", Updating access token, as the original contains SPACE");
                accessToken = accessToken.Replace(" ", "+");
            }
            var isPartialAccessToken = _utils.IsPartialAccessToken(accessToken);

            string data, salt;
            if (!isPartialAccessToken)
            {
                (data, salt) = ExtractFullTokenAndSalt(accessToken);
            }
            else
            {
                (data, salt) = ExtractPartialTokenAndSalt(accessToken);
            }

            // decryptedToken is assigned inside the condition only when data is non-empty;
            // otherwise short-circuiting skips decryption, and the block below sets it to empty.
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(decryptedToken = _crypter.Decrypt(data, salt)))
            {
                if (isPartialAccessToken)
                {
                    _log.Error("DecryptedData for partial access token is null for id: " + itemId + ".");
                }
                else
                {
                    _log.Error("DecryptedData is null for id: " + itemId + ".");
                }

                decryptedToken = string.Empty;
                return false;
            }

            return true;
        }
        public IAccessTokenCrypter Crypter => _crypter;

        private static (string, string) ExtractPartialTokenAndSalt(string accessToken)
        {
            var salt = accessToken.Substring(0, WopiEncryptionConstants.SaltCount);
            // Example if SaltCount were 4: "abcd####xyz" gives salt "abcd" and data "xyz"; the
            // four skipped characters are not checked.
            accessToken = accessToken.Substring(WopiEncryptionConstants.SaltCount + "$$$$".Length);
            return (accessToken, salt);
        }

        private static (string, string) ExtractFullTokenAndSalt(string accessToken)
        {
            string data = string.Empty;
            string salt = string.Empty;
            try
            {
                // Bracketed placeholders are mapped back to '+', '=', ',' and '/' first, so the
                // character counts below apply to the restored text.
                data = accessToken.Replace("[plus]", "+").Replace("[equal]", "=").Replace("[comma]", ",").Replace("[slash]", "/");
                // Drops the random lead-in before taking the salt; a token too short for these
                // counts throws, and the exception is logged rather than rethrown.
                data = data.Substring(WopiEncryptionConstants.FirstRandomCharCount);
                salt = data.Substring(0, WopiEncryptionConstants.SaltCount);
                data = data.Substring(WopiEncryptionConstants.SaltCount);
            }
            catch (Exception e)
            {
                _log.Error("Exception in ExtractFullTokenAndSalt: " + e.ToString());
            }

            return (data, salt);
        }
    }
}
