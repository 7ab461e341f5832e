namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

    /// <summary>
    /// Validation of access token provided in the request
    /// </summary>
    public interface IAccessTokenValidatorFactory
    {
        /// <summary>
        /// Builds a validator bound to the given config; ValidateAccessToken calls this on every
        /// check.
        /// </summary>
        IAccessTokenValidator Create(IConfig config);
    }

    /// <summary>
    /// Validation of access token provided with a request, using an item id
    /// </summary>
    public interface IAccessTokenValidator
    {
        /// <summary>
        /// Check if access token is valid, setting <paramref name="decryptedToken"/> to a decrypted token
        /// </summary>
        /// <param name="accessToken">access token to validate</param>
        /// <param name="itemId">itemId</param>
        /// <param name="decryptedToken">if method returns true, contains a decrypted token</param>
        /// <returns><c>true</c> if access token is valid, <c>false</c> otherwise</returns>
        bool IsAccessTokenValid(string accessToken, string itemId, out string decryptedToken);
    }
}
