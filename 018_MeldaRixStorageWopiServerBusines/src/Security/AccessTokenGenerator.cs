namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

using System.Threading.Tasks;
using System;

using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.Auth;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;

/// <summary>
/// Builds full and partial access tokens, and picks between a fresh API token and a local partial
/// token by zone.
/// </summary>
public class AccessTokenGenerator : IAccessTokenGenerator
{
    private readonly IAccessTokenCrypter _crypter;
    private readonly IApiHelper _apiHelper;
    private readonly IUtils _utils;
    private readonly IConfig _config;

    public AccessTokenGenerator(IConfig config, IAccessTokenCrypter crypter, IApiHelper apiHelper = null, IUtils utils = null)
    {
        _config = config;
        _crypter = crypter ?? throw new ArgumentNullException(nameof(crypter));
        // Collaborators not injected are built from the config.
        _apiHelper = apiHelper ?? new ApiHelper(_config);
        _utils = utils ?? new Utils(_config, null);
    }

    public string GenerateFullToken<T>(T tokenPayload)
    {
        // Salt count hardcoded to 8 for interop (access token, upload token both expect fixed length salt of 8)
        string salt = Randomness.GenerateRandomSalt(WopiEncryptionConstants.SaltCount);
        string serializedPayload = SafeJsonConverter.Serialize(tokenPayload, Newtonsoft.Json.Formatting.Indented);
        string encryptedTokenPayload = _crypter.Encrypt(serializedPayload, salt);

        // An empty ciphertext yields null rather than a token of only random prefix and salt.
        if (string.IsNullOrEmpty(encryptedTokenPayload))
        {
            return null;
        }

        // Layout is random prefix, then salt, then URL-encoded ciphertext;
        // AccessTokenValidator.ExtractFullTokenAndSalt slices in this order, so neither count can
        // change on one side only.
        return Randomness.GenerateRandomSalt(WopiEncryptionConstants.FirstRandomCharCount) + salt + System.Web.HttpUtility.UrlEncode(encryptedTokenPayload);
    }

    public string GeneratePartialToken<T>(T tokenPayload, string prefix)
    {
        string serializedPayload = SafeJsonConverter.Serialize(tokenPayload, Newtonsoft.Json.Formatting.Indented);
        //  salt count hardcoded to 8 for interop (access token, upload token both expect fixed length salt of 8)
        string salt = Randomness.GenerateRandomSalt(WopiEncryptionConstants.SaltCount);
        string encryptedTokenPayload = _crypter.Encrypt(serializedPayload, salt);

        // Not URL-encoded. The validator skips the salt plus four characters, so the prefix must
        // be exactly four characters long.
        return salt + prefix + encryptedTokenPayload;
    }

    public async Task<string> GenerateZoneAwareTokenAsync(Item child, BaseContainerInfo baseContainerInfo, string logId)
    {
        string accessToken = null;

        string apiEndpoint = baseContainerInfo.MeldaRixUrl.TrimEnd('\\', '/');

        //  Calculate the zoneId
        string zoneId = _utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null);

        // Items outside the current zone need a token issued by the API; all others get a locally
        // built partial token.
        if (!IsSignedWithCurrentZone(child, baseContainerInfo))
        {
            _apiHelper.SetCorrelationId(baseContainerInfo.MeldaRixCorrelationId);
            var bootStrapOperationResult = await this._apiHelper.GetNewAccessTokenAsync(child.Parent.Id, apiEndpoint, zoneId, child.StreamID, baseContainerInfo.OwnerId, logId);
            BootStrapOperationsResult deserializedBootStrapOperationsResult = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(bootStrapOperationResult);
            // A response missing any object in this chain throws NullReferenceException.
            accessToken = deserializedBootStrapOperationsResult.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken;
        }
        else
        {
            accessToken = _utils.CreatePartialAccessToken(baseContainerInfo.OwnerId, baseContainerInfo.ZoneId, apiEndpoint, child.StreamID);
        }

        return accessToken;
    }

    /// <summary>
    /// Returns whether the item id is already encrypted with the item's zone
    /// </summary>
    /// <param name="item">the item</param>
    /// <param name="baseContainerInfo">access token info</param>
    /// <returns>true if: root, favorites, attachments, items or in zone attachments; otherwise false</returns>
    private bool IsSignedWithCurrentZone(Item item, BaseContainerInfo baseContainerInfo)
    {
        // default assume safe - true
        if (IsSpecialFolder(item))
        {
            // Special folders count as signed and never trigger the API call.
            return true;
        }

        // Safe auth - If we have access to the item and the zone id of the item and the bot's zoneId are the same.
        return item.Zone?.Id == baseContainerInfo.ZoneId;
    }

    /// <summary>
    /// True for any id starting with "a" or "A", so "A123" counts, and for "favorites" in any case.
    /// A null Id throws.
    /// </summary>
    private bool IsSpecialFolder(Item item)
    {
        return item.Id.StartsWith("a", StringComparison.OrdinalIgnoreCase) || item.Id.Equals("favorites", StringComparison.OrdinalIgnoreCase);
    }
}
