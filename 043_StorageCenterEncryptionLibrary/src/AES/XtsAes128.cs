/*
 * Builds Xts instances with 16-byte AES keys. It accepts either two separate keys, each checked at
 * 128 bits, or one 256-bit key that is split into two 16-byte halves.
 */
using System;

namespace StorageCenter.EncryptionLibrary.AES
{
    public class XtsAes128 : Xts
    {
        private const int KEY_LENGTH = 128;

        private const int KEY_BYTE_LENGTH = 16;

        protected XtsAes128(byte[] key1, byte[] key2, IEncryptionWrapper wrapper) : base(key1, key2, wrapper) { }

        public static Xts Create(byte[] key1, byte[] key2, IEncryptionWrapper wrapper)
        {
            VerifyKey(KEY_LENGTH, key1);
            VerifyKey(KEY_LENGTH, key2);
            return new XtsAes128(key1, key2, wrapper);
        }

        /// <summary>
        /// Bytes 0–15 of the combined key become key1 and bytes 16–31 become key2. Both halves are
        /// copied into new arrays, so later changes to the caller's array do not reach the
        /// instance.
        /// </summary>
        public static Xts Create(byte[] key, IEncryptionWrapper wrapper)
        {
            VerifyKey(256, key);
            var key1 = new byte[KEY_BYTE_LENGTH];
            var key2 = new byte[KEY_BYTE_LENGTH];
            
            Buffer.BlockCopy(key, 0, key1, 0, KEY_BYTE_LENGTH);
            Buffer.BlockCopy(key, KEY_BYTE_LENGTH, key2, 0, KEY_BYTE_LENGTH);
            return new XtsAes128(key1, key2, wrapper);
        }
    }
}
