/*
 * Adapts the static OnPremise helpers and the shared EncryptionService instance to IOnPremise,
 * giving callers an object to depend on.
 */
using MeldaRix.Libraries.Security.Cryptography;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class OnPremiseWrapper : IOnPremise
    {
        /// <summary>
        /// Decrypts the configured key on the first call, then returns the cached static value.
        /// </summary>
        public string GetEncryptionKey()
        {
            return OnPremise.GetEncryptionKey();
        }

        public string DecryptKeyAES(string encryptedKey, string passPhrase)
        {
            return EncryptionService.Instance.DecryptFromBase64(encryptedKey, passPhrase);
        }

        public string EncodeId(string base64)
        {
            return OnPremise.EncodeId(base64);
        }

        public string EncryptKeyAES(string key, string encryptionKey)
        {
            return EncryptionService.Instance.EncryptToBase64(key, encryptionKey);
        }
    }
}
