/*
 * Declares encryption of strings to bytes or Base64 and the reverse. The Extended variants take an
 * explicit initialization vector and salt, and DecryptExtended returns both along with the
 * decrypted text.
 */
namespace MeldaRix.Libraries.Security.Cryptography
{
    public interface IEncryptionService
    {
        byte[] Encrypt( string data, string encryptionKey );
        byte[] EncryptExtended( string data, string encryptionKey, byte[] initVector, byte[] salt );
        string EncryptToBase64( string data, string encryptionKey );
        string EncryptToBase64Extended( string data, string encryptionKey, byte[] initVector, byte[] salt );
        string Decrypt( byte[] encryptedData, string encryptionKey );
        (string decryptedValue, byte[] initVector, byte[] salt) DecryptExtended( byte[] encryptedData, string encryptionKey );
        string DecryptFromBase64( string encryptedBase64String, string encryptionKey );
    }
}
