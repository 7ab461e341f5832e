namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using log4net;

using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Models.Auth;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using System;

/// <summary>
/// Accepts full tokens (random prefix, salt, ciphertext) and partial tokens (salt, four-character
/// prefix, ciphertext).
/// </summary>
public class AccessTokenValidator : IAccessTokenValidator
{
    private static readonly ILog _log = log4net.LogManager.GetLogger(typeof(AccessTokenValidator));
    private readonly IConfig _config;
    private readonly IUtils _utils;
    private readonly IAccessTokenCrypter _crypter;

    public AccessTokenValidator(IConfig config, IAccessTokenCrypter crypter)
    {
        _config = config;
        _utils = new BusinessLogic.Utils(_config, null);
        _crypter = crypter ?? throw new ArgumentNullException(nameof(crypter));
    }

    public IAccessTokenCrypter Crypter
    {
        get { return _crypter; }
    }

    /// <summary>
    /// Validates whether the actual provided client id is correct
    /// </summary>
    /// <param name="accessToken">the provided access token</param>
    /// <param name="itemId">the provided id</param>
    /// <param name="decryptedToken">the decrypted token</param>
    /// <returns>true/false</returns>
    public bool IsAccessTokenValid(string accessToken, string itemId, out string decryptedToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            _log.Error($"AccessToken received from the client is null. Id: {itemId}");
            decryptedToken = string.Empty;
            return false;
        }

        // Query-string decoding turns '+' into a space, so spaces are mapped back to the Base64
        // '+'.
        if (accessToken.Contains(" "))
        {
            _log.Info($"Id: {itemId}, Updating access token, as the original contains SPACE");
            accessToken = accessToken.Replace(" ", "+");
        }

        string encryptedData;
        string salt;

        // This decides which slicing applies; the offsets differ between the two layouts.
        bool isPartialAccessToken = _utils.IsPartialAccessToken(accessToken);
        
        if (!isPartialAccessToken)
        {
            (encryptedData, salt) = ExtractFullTokenAndSalt(accessToken);
        }
        else
        {
            (encryptedData, salt) = ExtractPartialTokenAndSalt(accessToken);
        }

        // decryptedToken is assigned inside the condition; when encryptedData is empty, Decrypt is
        // skipped and the out value is set below.
        if (string.IsNullOrEmpty(encryptedData) || string.IsNullOrEmpty(decryptedToken = _crypter.Decrypt(encryptedData, salt)))
        {
            // Only a fingerprint and the length are logged, so the bearer token never reaches the
            // log.
            _log.Error($"DecryptedData for {(isPartialAccessToken ? "partial access token" : "access token")} is null for id: {itemId}. "
                        + $"TokenFingerprint: {LogRedaction.Fingerprint(accessToken)}, TokenLength: {accessToken.Length}");
            decryptedToken = string.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    ///     The accessToken is formatted like this (Salt + Prefix + EncryptedToken)
    /// </summary>
    /// <param name="accessToken">The access token (ideally this will be partial access token from previous segments of client verification workflow)</param>
    /// <returns>The encrypted token and Salt</returns>
    private static (string, string) ExtractPartialTokenAndSalt(string accessToken)
    {
        // Too-short input throws ArgumentOutOfRangeException here and is not caught. With the
        // 8-character salt, the ciphertext starts at index 12.
        string salt = accessToken.Substring(0, WopiEncryptionConstants.SaltCount);
        accessToken = accessToken.Substring(WopiEncryptionConstants.SaltCount + "$$$$".Length);
        return (accessToken, salt);
    }

    /// <summary>
    ///     The accessToken is formatted like this (FirstRandom + Salt + EncryptedTokenItself)
    /// </summary>
    /// <param name="accessToken">The access token (ideally this will be full access token from FIRST segment of client verification workflow)</param>
    /// <returns>The encrypted token and Salt</returns>
    private static (string, string) ExtractFullTokenAndSalt(string accessToken)
    {
        string encryptedData = string.Empty;
        string salt = string.Empty;
        try
        {
            // Placeholder words are mapped back to Base64 characters first, so the prefix and salt
            // offsets count decoded characters.
            encryptedData = accessToken.Replace("[plus]", "+").Replace("[equal]", "=").Replace("[comma]", ",").Replace("[slash]", "/");
            encryptedData = encryptedData.Substring(WopiEncryptionConstants.FirstRandomCharCount);
            salt = encryptedData.Substring(0, WopiEncryptionConstants.SaltCount);
            encryptedData = encryptedData.Substring(WopiEncryptionConstants.SaltCount);
        }
        catch (Exception exception)
        {
            // A token too short for the prefix and salt lands here instead of throwing to the
            // caller.
            _log.Error($"Exception in ExtractFullTokenAndSalt: {LogRedaction.DescribeException(exception)}");
        }

        return (encryptedData, salt);
    }
}
