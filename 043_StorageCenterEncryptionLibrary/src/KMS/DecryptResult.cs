/*
 * Carries the plaintext bytes and master key ID returned by an asynchronous KMS decrypt.
 */
namespace StorageCenter.EncryptionLibrary.KMS
{
    public class DecryptResult
    {
        public byte[] DecryptedBytes { get; set; }
        public string MasterKeyId { get; set; }

        public DecryptResult()
        {
            this.DecryptedBytes = null;
            // Starts empty rather than null until a decrypt fills it.
            this.MasterKeyId = string.Empty;
        }
    }
}
