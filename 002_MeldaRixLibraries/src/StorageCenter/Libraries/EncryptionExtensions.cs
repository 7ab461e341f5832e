/*
 * Adds hashing helpers to MD5Base. Text is UTF-8 encoded before hashing, and GetString renders the
 * digest as hex through Utils.BytesToHex. Encryption uses the string overload to derive RC4 keys.
 */
using MeldaRix.Extensions.Security.Hashing;
using StorageCenter.EncryptionLibrary;
using System.Text;

namespace StorageCenter.Libraries
{
    public static class EncryptionExtensions
    {
        public static byte[] GetBytes(this MD5Base md5Obj, string data)
        {
            return GetBytes(md5Obj, Encoding.UTF8.GetBytes(data));
        }

        public static byte[] GetBytes(this MD5Base md5Obj, byte[] data)
        {
            return md5Obj.ComputeHash(data);
        }

        public static string GetString(this MD5Base md5Obj, byte[] data)
        {
            return Utils.BytesToHex(GetBytes(md5Obj, data));
        }
    }
}
