/*
 * Builds encrypted access tokens from serialized payloads, and for an item picks between fetching
 * a new token from the API and building a partial one locally. Both generators serialize the
 * payload to indented JSON, draw a random salt of SaltCount characters and encrypt through the
 * injected crypter that holds the secret. They differ only in how salt and ciphertext are framed.
 * GenerateZoneAwareTokenAsync compares the item's zone with the container's zone to choose its
 * path.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.Auth;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using System;
using System.Web;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public class AccessTokenGenerator : IAccessTokenGenerator
    {
        private readonly IAccessTokenCrypter _crypter;
        private readonly IApiHelper _apiHelper;
        private readonly IUtils _utils;
        private readonly IConfig _config;

        /// <summary>
        /// Only the crypter is required; a null API helper or utilities object is replaced by one
        /// built from the config.
        /// </summary>
        public AccessTokenGenerator(IConfig config, IAccessTokenCrypter crypter, IApiHelper apiHelper = null, IUtils utils = null)
        {
            _config = config;
            _crypter = crypter ?? throw new ArgumentNullException(nameof(crypter));
            _apiHelper = apiHelper ?? new ApiHelper(_config);
            _utils = utils ?? new Utils(_config);
        }

        public string GenerateFullToken<T>(T tokenPayload)
        {
            var salt = Randomness.GenerateRandomSalt(WopiEncryptionConstants.SaltCount);
            var data = SafeJsonConverter.Serialize(tokenPayload, Newtonsoft.Json.Formatting.Indented);
            var result = _crypter.Encrypt(data, salt);

            // An empty encryption result gives null rather than a token made only of random
            // characters and salt.
            if (string.IsNullOrEmpty(result))
            {
                return null;
            }

            // The layout is FirstRandomCharCount random characters, then the salt, then the
            // URL-encoded ciphertext; AccessTokenValidator cuts a full token apart by these same
            // two counts.
            return Randomness.GenerateRandomSalt(WopiEncryptionConstants.FirstRandomCharCount) + salt + HttpUtility.UrlEncode(result);
        }

        public string GeneratePartialToken<T>(T tokenPayload, string prefix)
        {
            var data = SafeJsonConverter.Serialize(tokenPayload, Newtonsoft.Json.Formatting.Indented);
            var salt = Randomness.GenerateRandomSalt(WopiEncryptionConstants.SaltCount);
            var result = _crypter.Encrypt(data, salt);

            // The partial layout is salt, then the caller's prefix, then the raw ciphertext, with
            // no random lead-in; the validator skips four characters after the salt.
            return salt + prefix + result;
        }

        public async Task<string> GenerateZoneAwareTokenAsync(Item child, BaseContainerInfo baseContainerInfo, string logId)
        {
            string accessToken = null;
            var baseUrl = baseContainerInfo.MeldaRixUrl.TrimEnd('\\', '/');
            var zone = _utils.GetCompleteZoneId(baseContainerInfo.ZoneId, null);
            // Items in another zone get a token from the API keyed by the parent folder's id;
            // same-zone items and special folders get a locally built partial token.
            if (!IsSignedWithCurrentZone(child, baseContainerInfo))
            {
                _apiHelper.SetCorrelationId(baseContainerInfo.MeldaRixCorrelationId);
                accessToken = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(await _apiHelper.GetNewAccessTokenAsync(
                 ((ODataObject)child.Parent).Id, baseUrl, zone, child.StreamID, baseContainerInfo.OwnerId, logId)).BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken;
            }
            else
            {
                accessToken = _utils.CreatePartialAccessToken(baseContainerInfo.OwnerId, baseContainerInfo.ZoneId, baseUrl);
            }

            return accessToken;
        }

        private bool IsSignedWithCurrentZone(Item item, BaseContainerInfo baseContainerInfo)
        {
            // A null Zone puts null on the left of the comparison, which is false unless the
            // container's ZoneId is also null.
            if (!IsSpecialFolder(item))
                return ((ODataObject)item.Zone)?.Id == baseContainerInfo.ZoneId;
            else
                return true;
        }

        private bool IsSpecialFolder(Item item)
        {
            return ((ODataObject)item).Id.StartsWith("a", StringComparison.OrdinalIgnoreCase) || ((ODataObject)item).Id.Equals("favorites", StringComparison.OrdinalIgnoreCase);
        }
    }
}
