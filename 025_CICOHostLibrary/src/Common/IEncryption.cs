/*
 * Unprotects a stored string and hashes data with a given secret.
 */
namespace CICOHostLibrary.Common
{
    public interface IEncryption
    {
        string Unprotect(string encryptedString);
        string GenerateHash(string data, string secret);
    }
}
