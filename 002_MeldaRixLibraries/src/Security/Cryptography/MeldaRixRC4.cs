using System;
using StorageCenter.EncryptionLibrary.RC4;

namespace MeldaRix.Libraries.Security.Cryptography
{
    /// <summary>
    /// RC4 over the storage's RC4-encrypted files (the same cipher as the encryption library's RC4Stream): set Key,
    /// then transform the file's bytes in order; setting Key starts the key stream again.
    /// </summary>
    public class MeldaRixRC4
    {
        private RC4CryptoTransform _transform;

        public byte[] Key
        {
            set
            {
                _transform = new RC4CryptoTransform(value);
            }
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (_transform == null)
            {
                throw new InvalidOperationException("The RC4 key is not set.");
            }
            return _transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
        }
    }
}
