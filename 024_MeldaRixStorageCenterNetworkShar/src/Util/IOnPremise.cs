/*
 * Instance contract for getting the encryption key, AES encrypting and decrypting keys, and
 * encoding ids; OnPremiseWrapper implements it.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IOnPremise
    {
        string GetEncryptionKey();
        string DecryptKeyAES(string encryptedKey, string passPhrase);
        string EncodeId(string base64);
        string EncryptKeyAES(string key, string encryptionKey);
    }
}
