/*
 * Holds a 128-bit RC4 key, creates one transform for it on first use and releases that transform
 * on Dispose.
 */
using System;

namespace StorageCenter.EncryptionLibrary.RC4
{
    public class RC4128 : IDisposable
    {
        private const int KEY_LENGTH = 128;

        private readonly byte[] _key;
        private RC4CryptoTransform _cryptor;

        /// <summary>
        /// The string is UTF-8 encoded, so it must encode to exactly 16 bytes or VerifyKey throws.
        /// </summary>
        public RC4128(string key) : this(System.Text.Encoding.UTF8.GetBytes(key))
        {
        }

        public RC4128(byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            VerifyKey(KEY_LENGTH, key);
            _key = key;
        }

        /// <summary>
        /// Returns the same transform on every call, so its keystream position carries over between
        /// calls. A fresh keystream needs a new RC4128.
        /// </summary>
        public RC4CryptoTransform GetCryptor()
        {
            if (_cryptor == null)
            {
                _cryptor = new RC4CryptoTransform(_key);
            }

            return _cryptor;
        }

        /// <summary>
        /// Compares bit lengths: a 16-byte key gives 128 bits and passes, while a 15-byte key gives
        /// 120 bits and throws ArgumentException.
        /// </summary>
        protected static byte[] VerifyKey(int expectedSize, byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (key.Length * 8 != expectedSize)
            {
                throw new ArgumentException(
                    string.Format("Expected key length of {0} bits, got {1}", expectedSize, key.Length * 8));
            }

            return key;
        }

        public void Dispose()
        {
            if (_cryptor != null)
            {
                _cryptor.Dispose();
            }
        }
    }
}
