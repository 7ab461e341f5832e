/*
 * Attaches a freshly generated file key to a FileEncryptionParams. It passes the params' Mode and
 * KmsKeyId, together with the caller's fileId and optional toolName, to IEncryption. The result
 * overwrites whatever EncryptionKey the params already held. The async variant awaits with
 * ConfigureAwait(false).
 */
using StorageCenter.EncryptionLibrary.Model;
using System;
using System.Threading.Tasks;

namespace StorageCenter.EncryptionLibrary.Extensions
{
    public static class FileEncryptionParamsExts
    {
        public static void GenerateNewFileEncryptionKey(this FileEncryptionParams encryptionParams,
            IEncryption encryption, string fileId, string toolName = null)
            => encryptionParams.EncryptionKey = encryption.GenerateFileEncryptionKeyEx(encryptionParams.Mode, fileId, encryptionParams.KmsKeyId, toolName);
        public static async Task GenerateNewFileEncryptionKeyAsync(this FileEncryptionParams encryptionParams,
    IEncryption encryption, string fileId, string toolName = null)
            => encryptionParams.EncryptionKey = await encryption.GenerateFileEncryptionKeyExAsync(encryptionParams.Mode, fileId, encryptionParams.KmsKeyId, toolName).ConfigureAwait(false);

    }
}
