/*
 * Contract for salted token encryption and decryption; Decrypt optionally takes an item id.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public interface IAccessTokenCrypter
    {
        string Decrypt(string accessToken, string salt, string itemId = null);

        string Encrypt(string token, string salt);
    }
}
