namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using log4net;

using MeldaRix.Storage.Wopi.Models.Auth;
using System;
using System.Security.Cryptography;

/// <summary>
/// class which encrypts/decrypts data using wopi codes.
/// </summary>
public class AccessTokenCrypter : IAccessTokenCrypter
{
    /// <summary>
    /// Shared by Encrypt and Decrypt; only exception types and stack traces are logged, never the
    /// token or the secret.
    /// </summary>
    private static readonly ILog _log = LogManager.GetLogger(typeof(AccessTokenCrypter));
    private readonly string _secret;
    private readonly WopiEncryption _wopiEncryption = new WopiEncryption();

    /// <summary>
    /// Initializes a new instance of the <see cref="AccessTokenCrypter"/> class.
    /// </summary>
    /// <param name="secret">the secret string</param>
    public AccessTokenCrypter(string secret)
    {
        // A null secret fails at construction rather than on the first Encrypt or Decrypt.
        _secret = secret ?? throw new ArgumentNullException(nameof(secret));
    }

    /// <summary>
    /// Decrypts and decodes the specified accesstoken using the caller-provided
    /// <paramref name="salt"/>.
    /// </summary>
    /// <param name="accessToken">the access token</param>
    /// <param name="salt">the salt value</param>
    /// <param name="itemId">the ID of the item we are doing this on</param>
    /// <returns>decrypted and decoded access token</returns>
    public string Decrypt(string accessToken, string salt, string itemId = null)
    {
        string decryptedToken = null;

        //  This is the only entry point in the code where we can catch all validation error checks
        //  so lets try here
        try
        {
            // Every exception is caught below, so a bad token yields null instead of throwing;
            // callers must treat null as invalid.
            decryptedToken = _wopiEncryption.DecodeData(accessToken, salt, _secret);
        }
        catch (CryptographicException crypEx)
        {
            // Cryptographic failures are expected for tampered or foreign tokens, so they log at
            // Info rather than Error.
            _log.Info($"Cryptographic exception from main crypter for ID {itemId}: {LogRedaction.DescribeException(crypEx)}");
        }
        catch (Exception ex)
        {
            _log.Error($"Exception in Decrypt for ID {itemId}: {LogRedaction.DescribeException(ex)}");
        }

        // Null whenever decoding failed.
        return decryptedToken;
    }

    /// <summary>
    /// Encodes and encrypts the specified token using the caller-provided
    /// <paramref name="salt"/>.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <param name="salt">the salt value</param>
    /// <returns>encoded and encrypted access token</returns>
    public string Encrypt(string token, string salt)
    {
        return _wopiEncryption.EncodeData(token, salt, _secret);
    }
}
