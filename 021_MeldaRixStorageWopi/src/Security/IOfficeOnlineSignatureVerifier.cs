/*
 * Checks a signed string against plain bytes using the given key.
 */
namespace MeldaRix.Storage.Wopi.Security
{
    public interface IOfficeOnlineSignatureVerifier
    {
        bool Verify(
            byte[] plainData,
            string signedData,
            string key);
    }
}
