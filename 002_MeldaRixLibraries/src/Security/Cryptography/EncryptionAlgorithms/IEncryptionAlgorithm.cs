/*
 * Declares string encryption with a text key; Decrypt also returns the initialization vector and
 * salt, and the extended interface encrypts with a given vector and salt.
 */
namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms
{
    internal interface IEncryptionAlgorithm
    {
        byte[] Encrypt( string data, string encryptionKey );

        (string decryptedValue, byte[] initVector, byte[] salt) Decrypt( byte[] encryptedData, string encryptionKey );
    }

    internal interface IEncryptionAlgorithmExtended : IEncryptionAlgorithm
    {
        byte[] EncryptExtended( string data, string encryptionKey, byte[] initVector, byte[] salt );
    }
}
