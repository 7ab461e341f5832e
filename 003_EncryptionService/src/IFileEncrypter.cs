namespace EncryptionService
{
    public interface IFileEncrypter
    {
        /// <summary>
        /// Encrypts sourceFilePath into destFolderPath and returns the encrypted file's name.
        /// </summary>
        string Encrypt(string sourceFilePath, string destFolderPath, string bucket, string accountId, string fileKey, bool useAES = true);
    }
}
