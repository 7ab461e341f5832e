using MeldaRix.Libraries.StorageCenter.PathSelection;
using StorageCenter.EncryptionLibrary.Model;
using StorageCenter.Libraries;
using System.IO;

namespace EncryptionService
{
    public class FileEncrypter : IFileEncrypter
    {
        // this is the size of chunks to read and encrypt at a time to prevent the memory form exausting for a huge file
        private const int BufferSizeInBytes = 65536;

        public string Encrypt(string sourceFilePath, string destFolderPath, string bucket, string accountId, string fileKey, bool useAES = true)
        {
            var sourceFile = new FileInfo(sourceFilePath);
            var encFileName = sourceFile.Name + GetEncryptedFileExtension(useAES);
            var outFilePath = Path.Combine(destFolderPath, encFileName);
            // Any output left from an earlier attempt is removed first, because later chunks are
            // added after the existing bytes.
            File.Delete(outFilePath);
            var key =
                Encryption.CreateEncryptionKey(
                    bucket,
                    SFPathUtils.MakeKeyEncrPart(accountId, fileKey),
                    outFilePath);
            int bytesRead;
            var buffer = new byte[BufferSizeInBytes];
            using (Stream stream = new FileStream(sourceFilePath, FileMode.Open))
            {
                // Example: a 150,000 byte file is read as 65,536 + 65,536 + 18,928 bytes; the last
                // chunk is encrypted using only its 18,928 valid bytes.
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    /* 
                        buffer may not be entirely used, so the copy method is used to create a sub array of the non empty
                        part to encrypt.
                    */
                    var outBuffer = new byte[bytesRead];
                    System.Array.Copy(buffer, outBuffer, bytesRead);

                    /* 
                     * Each time a chunk is encrypted the output stream needs to be closed and reopend with Create flag 
                     * so that the bytes can be appended to it with the correct position 
                     * but still create the file if it doesnt exist. For the second time out file will exist, and the 
                     * positition will be set at end by checking the encrypted stream and seeking the position using Seek
                     */
                    using var os = new FileStream(outFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    using (var output =
                           Encryption.GetEncryptionObject(
                               os, encFileName, key, CryptoStreamMode.ReadAndWrite))
                    {
                        // When the file already holds data, the new chunk is written at its end;
                        // on the first chunk the file is empty and no seek happens. The stream is
                        // opened for reading too, so the stored last sector is decrypted before it is
                        // extended.
                        if (os.Length > 0)
                        {
                            output.Seek(0, SeekOrigin.End);
                        }

                        output.Write(outBuffer, 0, outBuffer.Length);
                    }

                    os.Close();
                    System.Array.Resize(ref outBuffer, 0);
                }
            }

            return encFileName;
        }

        private string GetEncryptedFileExtension(bool useAES)
        {
            // The extension follows the chosen algorithm, so the returned file name tells which
            // algorithm was used.
            return useAES ? ".aenc" : ".s3enc";
        }


    }
}
