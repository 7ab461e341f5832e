/*
 * Contract for checking a token against an item id, returning decrypted content.
 */
namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Security
{
    public interface IAccessTokenValidator
    {
        bool IsAccessTokenValid(string accessToken, string itemId, out string decryptedToken);
    }
}
