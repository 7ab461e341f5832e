using System;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.AES
{
    /// <summary>
    /// XTS-AES (IEEE 1619) with two AES keys of equal size: key1 encrypts the data, key2 the
    /// tweak. The AES objects come from the wrapper, so FipsOnly picks a FIPS validated AES.
    /// </summary>
    public class Xts : IDisposable
    {
        private readonly SymmetricAlgorithm _dataAlgorithm;
        private readonly SymmetricAlgorithm _tweakAlgorithm;
        private bool _disposed;

        protected Xts(byte[] key1, byte[] key2, IEncryptionWrapper wrapper)
        {
            if (wrapper == null)
            {
                throw new ArgumentNullException(nameof(wrapper));
            }

            _dataAlgorithm = CreateAes(wrapper, key1);
            _tweakAlgorithm = CreateAes(wrapper, key2);
        }

        /// <summary>
        /// A transform that encrypts sectors.
        /// </summary>
        public XtsCryptoTransform GetEncryptor()
        {
            ThrowIfDisposed();
            return new XtsCryptoTransform(_dataAlgorithm.CreateEncryptor(), _tweakAlgorithm.CreateEncryptor(), false);
        }

        /// <summary>
        /// A transform that decrypts sectors. The tweak is still encrypted with key2.
        /// </summary>
        public XtsCryptoTransform GetDecryptor()
        {
            ThrowIfDisposed();
            return new XtsCryptoTransform(_dataAlgorithm.CreateDecryptor(), _tweakAlgorithm.CreateEncryptor(), true);
        }

        /// <summary>
        /// Throws unless the key is expectedSize bits long.
        /// </summary>
        protected static byte[] VerifyKey(int expectedSize, byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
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
            if (!_disposed)
            {
                _dataAlgorithm.Dispose();
                _tweakAlgorithm.Dispose();
                _disposed = true;
            }
        }

        private static SymmetricAlgorithm CreateAes(IEncryptionWrapper wrapper, byte[] key)
        {
            var aes = wrapper.CreateAESObject();
            aes.BlockSize = 128;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.KeySize = key.Length * 8;
            aes.Key = key;
            return aes;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(Xts));
            }
        }
    }
}
