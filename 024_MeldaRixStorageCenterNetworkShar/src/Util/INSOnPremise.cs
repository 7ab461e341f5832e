/*
 * Declares AES key helpers: fetch the encryption key, and encrypt or decrypt a key with a
 * passphrase.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface INSOnPremise
    {
        string GetEncryptionKey();

        string DecryptKeyAES(string encryptedKey, string passPhrase);

        string EncryptKeyAES(string key, string encryptionKey);
    }
}
