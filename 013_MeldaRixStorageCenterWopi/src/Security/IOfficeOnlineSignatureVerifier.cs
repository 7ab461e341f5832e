/*
 * Defines checking a signed string against plain bytes using a key.
 */
namespace MeldaRix.StorageCenter.Wopi.Security
{
    public interface IOfficeOnlineSignatureVerifier
    {
        bool Verify(byte[] plainData, string signedData, string key);
    }
}
