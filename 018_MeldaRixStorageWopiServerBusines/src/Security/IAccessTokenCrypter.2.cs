namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    /// <summary>
    /// Encryption and decryption of access tokens
    /// </summary>
    public interface IAccessTokenCrypter
    {
        /// <summary>
        /// Returns a decrypted access token
        /// </summary>
        /// <param name="accessToken">encrypted accessToken</param>
        /// <param name="salt">salt</param>
        /// <param name="itemId">item id</param>
        /// <returns>decrypted token</returns>
        string Decrypt(string accessToken, string salt, string itemId = null);

        /// <summary>
        /// Encrypt token string to CypherString
        /// </summary>
        /// <param name="token">access token to encrypt</param>
        /// <param name="salt">salt</param>
        /// <returns>encrypted string</returns>
        string Encrypt(string token, string salt);
    }
}
