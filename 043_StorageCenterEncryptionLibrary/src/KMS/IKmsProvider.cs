using StorageCenter.EncryptionLibrary.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace StorageCenter.EncryptionLibrary.KMS
{
    /// <summary>
    /// A provider of Key Management Services.
    /// </summary>
    public interface IKmsProvider
    {
        /// <summary>
        /// Gets the identifier for this provider.
        /// </summary>
        string GetProviderId();

        /// <summary>
        /// Gets information that may be helpful in identifying the key id,
        /// such as the provider name, the region, the user, and anything else
        /// useful.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        string GetProviderInfo(string keyId);

        /// <summary>
        /// Validates the correctness of the key id.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        /// <returns>True if the key exists and is usable, false if not.</returns>
        Task<bool> ValidateKeyAsync(string keyId);

        /// <summary>
        /// Validates the correctness of the key id.
        /// </summary>
        /// <param name="keyId">The key id.</param>
        /// <returns>True if the key exists and is usable, false if not.</returns>
        bool ValidateKey(string keyId);

        /// <summary>
        /// Generates a data key by calling out to the provided Master Key.
        /// </summary>
        /// <param name="masterKeyId">identifer for the KMS's Master Key.</param>
        Task<FileEncryptionKey> GenerateDataKeyAsync(string masterKeyId, IDictionary<string, string> encryptionContext = null, string toolName = null);

        /// <summary>
        /// Generates a data key by calling out to the provided Master Key.
        /// </summary>
        /// <param name="masterKeyId">identifer for the KMS's Master Key.</param>
        FileEncryptionKey GenerateDataKey(string masterKeyId, IDictionary<string, string> encryptionContext = null, string toolName = null);

        /// <summary>
        /// Encrypts the provided data by calling out to the provided Master Key.
        /// </summary>
        /// <param name="data">The data to be encrypted.</param>
        /// <param name="keyId">identifer for the KMS's Master Key.</param>
        byte[] Encrypt(byte[] data, string keyId, IDictionary<string, string> encryptionContext = null, string toolName = null);

        /// <summary>
        /// Decrypts the provided data by calling out to the KMS.
        /// </summary>
        /// <param name="data">The data to be decrypted.</param>
        /// <returns>The results of the decryption.</returns>
        Task<DecryptResult> DecryptAsync(byte[] data, IDictionary<string, string> encryptionContext = null, string toolName = null);

        /// <summary>
        /// Decrypts the provided data by calling out to the KMS.
        /// </summary>
        /// <param name="data">The data to be decrypted.</param>
        /// <returns>The results of the decryption.</returns>
        byte[] Decrypt(byte[] data, IDictionary<string, string> encryptionContext = null, string toolName = null);

        /// <summary>
        /// Decrypts the provided data by calling out to the KMS.
        /// </summary>
        /// <param name="data">The data to be decrypted.</param>
        /// <param name="keyId">The keyId to be used in decrypting the data.</param>
        /// <returns>The results of the decryption.</returns>
        byte[] Decrypt(byte[] data, out string keyId, IDictionary<string, string> encryptionContext = null, string toolName = null);
    }
}
