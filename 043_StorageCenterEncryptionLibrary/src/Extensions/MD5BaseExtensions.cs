/*
 * Hashes strings and files with an MD5Base instance. A string is encoded as UTF-16 and rendered as
 * uppercase hex. A file is streamed in 8192-byte chunks through Initialize, HashCore and
 * HashFinal, in that order. The file hash is returned either as raw bytes or as hex from
 * Utils.BytesToHex. A missing file surfaces the FileStream exception to the caller.
 */
using MeldaRix.Extensions.Security.Hashing;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace StorageCenter.EncryptionLibrary.Extensions
{
    public static class MD5BaseExtensions
    {
        public static string GetMd5Sum(this MD5Base md5, string str)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each char takes exactly two bytes. For
            // "ab" the buffer below is 4 bytes long.
            Encoder enc = Encoding.Unicode.GetEncoder();
            byte[] unicodeText = new byte[str.Length * 2];
            enc.GetBytes(str.ToCharArray(), 0, str.Length, unicodeText, 0, true);
            byte[] result = md5.ComputeHash(unicodeText);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so a 16-byte MD5 digest becomes 32
                // characters.
                sb.Append(result[i].ToString("X2"));
            }

            return sb.ToString();
        }

        public static async Task<byte[]> GetBytesFromFileAsync(this MD5Base md5, string filename)
        {
            // The 8192-byte buffer is reused for every read, and only the first bytesRead bytes of
            // it are hashed on each pass.
            byte[] bytes = new byte[8192];
            int bytesRead;

            // Initialize runs before the first chunk is fed, and HashFinal runs only after a read
            // returns 0. An empty file therefore reaches HashFinal without any HashCore call.
            md5.Initialize();

            // FileShare.Read lets other readers keep the file open while it is hashed, but it
            // fails if another handle is writing to the file.
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                do
                {
                    bytesRead = await file.ReadAsync(bytes, 0, 8192).ConfigureAwait(false);
                    if (bytesRead > 0)
                    {
                        md5.HashCore(bytes, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }

            return md5.HashFinal();
        }
        public static byte[] GetBytesFromFile(this MD5Base md5, string filename)
        {
            byte[] bytes = new byte[8192];
            int bytesRead;

            md5.Initialize();

            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                do
                {
                    bytesRead = file.Read(bytes, 0, 8192);
                    if (bytesRead > 0)
                    {
                        md5.HashCore(bytes, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }

            return md5.HashFinal();
        }


        public static async Task<string> GetStringFromFileAsync(this MD5Base md5, string filename)
        {
            // The hex text depends on Utils.BytesToHex and may differ in letter case from the X2
            // formatting used by GetMd5Sum.
            return Utils.BytesToHex(await md5.GetBytesFromFileAsync(filename).ConfigureAwait(false));
        }

        public static string GetStringFromFile(this MD5Base md5, string filename)
        {
            return Utils.BytesToHex(md5.GetBytesFromFile(filename));

        }

    }
}
