using System;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.AES
{
    /// <summary>
    /// Encrypts or decrypts whole sectors (IEEE 1619 data units) with XTS-AES. The tweak of a
    /// sector is its number as a 128-bit little-endian integer, encrypted with key2, and it is
    /// multiplied by alpha in GF(2^128) for each following 16-byte block. A sector whose length is
    /// not a multiple of 16 uses ciphertext stealing.
    /// The last sector of a stream is padded as PKCS#7 before it is encrypted (always 1 to 16
    /// bytes), and the padding is checked and taken off when it is decrypted.
    /// </summary>
    public class XtsCryptoTransform : IDisposable
    {
        private const int BlockSize = 16;

        private readonly ICryptoTransform _dataTransform;
        private readonly ICryptoTransform _tweakTransform;
        private readonly bool _decrypting;

        private byte[] _tweaks = new byte[0];
        private byte[] _work = new byte[0];
        private readonly byte[] _tweak = new byte[BlockSize];

        public XtsCryptoTransform(ICryptoTransform dataTransform, ICryptoTransform tweakTransform, bool decrypting)
        {
            _dataTransform = dataTransform ?? throw new ArgumentNullException(nameof(dataTransform));
            _tweakTransform = tweakTransform ?? throw new ArgumentNullException(nameof(tweakTransform));
            _decrypting = decrypting;
        }

        /// <summary>
        /// Transforms count bytes (at least one block) of sector number sector into outputBuffer,
        /// which may be the input buffer itself. Returns count.
        /// </summary>
        public int TransformSector(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset, ulong sector)
        {
            if (inputBuffer == null)
                throw new ArgumentNullException(nameof(inputBuffer));
            if (outputBuffer == null)
                throw new ArgumentNullException(nameof(outputBuffer));
            if (inputOffset < 0 || inputCount < 0 || inputOffset > inputBuffer.Length - inputCount)
                throw new ArgumentOutOfRangeException(nameof(inputCount));
            if (outputOffset < 0 || outputOffset > outputBuffer.Length - inputCount)
                throw new ArgumentOutOfRangeException(nameof(outputOffset));

            if (inputCount == 0)
            {
                return 0;
            }

            if (inputCount < BlockSize)
            {
                throw new ArgumentException($"A sector must hold at least {BlockSize} bytes; got {inputCount}.", nameof(inputCount));
            }

            int fullBlocks = inputCount / BlockSize;
            int tail = inputCount % BlockSize;
            // With a partial last block, the last full block is handled with it (ciphertext stealing).
            int plainBlocks = tail == 0 ? fullBlocks : fullBlocks - 1;
            int tweakCount = tail == 0 ? fullBlocks : fullBlocks + 1;

            ComputeTweaks(sector, tweakCount);

            EnsureWork(inputCount);
            int bytes = plainBlocks * BlockSize;
            if (bytes > 0)
            {
                Xor(inputBuffer, inputOffset, _tweaks, 0, _work, 0, bytes);
                _dataTransform.TransformBlock(_work, 0, bytes, _work, 0);
                Xor(_work, 0, _tweaks, 0, outputBuffer, outputOffset, bytes);
            }

            if (tail != 0)
            {
                StealCiphertext(inputBuffer, inputOffset + bytes, tail, outputBuffer, outputOffset + bytes, plainBlocks);
            }

            return inputCount;
        }

        /// <summary>
        /// Encrypting: pads the bytes as PKCS#7 to the next multiple of 16 (a whole block when they
        /// already are one) and encrypts them. Decrypting: decrypts them and takes the padding off.
        /// </summary>
        public byte[] TransformFinalSector(byte[] inputBuffer, int inputOffset, int inputCount, ulong sector)
        {
            if (inputBuffer == null)
                throw new ArgumentNullException(nameof(inputBuffer));
            if (inputOffset < 0 || inputCount < 0 || inputOffset > inputBuffer.Length - inputCount)
                throw new ArgumentOutOfRangeException(nameof(inputCount));

            if (!_decrypting)
            {
                int paddedLength = (inputCount / BlockSize + 1) * BlockSize;
                var padded = new byte[paddedLength];
                Buffer.BlockCopy(inputBuffer, inputOffset, padded, 0, inputCount);
                byte pad = (byte)(paddedLength - inputCount);
                for (int i = inputCount; i < paddedLength; i++)
                {
                    padded[i] = pad;
                }

                TransformSector(padded, 0, paddedLength, padded, 0, sector);
                return padded;
            }

            if (inputCount == 0)
            {
                return new byte[0];
            }

            if (inputCount % BlockSize != 0)
            {
                throw new CryptographicException("The final sector is not a whole number of blocks.");
            }

            var output = new byte[inputCount];
            TransformSector(inputBuffer, inputOffset, inputCount, output, 0, sector);

            byte padding = output[inputCount - 1];
            if (padding == 0 || padding > BlockSize)
            {
                throw new CryptographicException("Padding is invalid.");
            }

            for (int i = inputCount - padding; i < inputCount; i++)
            {
                if (output[i] != padding)
                {
                    throw new CryptographicException("Padding is invalid.");
                }
            }

            Array.Resize(ref output, inputCount - padding);
            return output;
        }

        public void Dispose()
        {
            _dataTransform.Dispose();
            _tweakTransform.Dispose();
            Array.Clear(_tweaks, 0, _tweaks.Length);
            Array.Clear(_work, 0, _work.Length);
        }

        /// <summary>
        /// IEEE 1619 5.3.2 (encryption) and 5.4.2 (decryption) for the last full block m-1 (index
        /// block) followed by a partial block of tail bytes.
        /// </summary>
        private void StealCiphertext(byte[] input, int inputOffset, int tail, byte[] output, int outputOffset, int block)
        {
            var cc = new byte[BlockSize];
            var pp = new byte[BlockSize];
            var last = new byte[BlockSize + tail];
            Buffer.BlockCopy(input, inputOffset, last, 0, BlockSize + tail);

            // Encrypting uses tweak m-1 for the full block and tweak m for the stolen one;
            // decrypting uses them the other way round.
            int firstTweak = _decrypting ? block + 1 : block;
            int secondTweak = _decrypting ? block : block + 1;

            TransformBlock(last, 0, cc, firstTweak);

            Buffer.BlockCopy(last, BlockSize, pp, 0, tail);
            Buffer.BlockCopy(cc, tail, pp, tail, BlockSize - tail);

            var result = new byte[BlockSize];
            TransformBlock(pp, 0, result, secondTweak);

            Buffer.BlockCopy(result, 0, output, outputOffset, BlockSize);
            Buffer.BlockCopy(cc, 0, output, outputOffset + BlockSize, tail);
        }

        private void TransformBlock(byte[] input, int inputOffset, byte[] output, int tweakIndex)
        {
            var block = new byte[BlockSize];
            Xor(input, inputOffset, _tweaks, tweakIndex * BlockSize, block, 0, BlockSize);
            _dataTransform.TransformBlock(block, 0, BlockSize, block, 0);
            Xor(block, 0, _tweaks, tweakIndex * BlockSize, output, 0, BlockSize);
        }

        /// <summary>
        /// Fills _tweaks with the tweaks of the first count blocks of the sector.
        /// </summary>
        private void ComputeTweaks(ulong sector, int count)
        {
            if (_tweaks.Length < count * BlockSize)
            {
                _tweaks = new byte[count * BlockSize];
            }

            Array.Clear(_tweak, 0, BlockSize);
            for (int i = 0; i < sizeof(ulong); i++)
            {
                _tweak[i] = (byte)(sector >> (i * 8));
            }

            _tweakTransform.TransformBlock(_tweak, 0, BlockSize, _tweaks, 0);

            for (int j = 1; j < count; j++)
            {
                int prev = (j - 1) * BlockSize;
                int cur = j * BlockSize;
                // Multiply by alpha: shift the little-endian 128-bit value left by one and reduce
                // by x^128 + x^7 + x^2 + x + 1.
                int carry = 0;
                for (int k = 0; k < BlockSize; k++)
                {
                    int b = _tweaks[prev + k];
                    _tweaks[cur + k] = (byte)((b << 1) | carry);
                    carry = b >> 7;
                }

                if (carry != 0)
                {
                    _tweaks[cur] ^= 0x87;
                }
            }
        }

        private void EnsureWork(int length)
        {
            if (_work.Length < length)
            {
                _work = new byte[length];
            }
        }

        private static void Xor(byte[] a, int aOffset, byte[] b, int bOffset, byte[] output, int outputOffset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                output[outputOffset + i] = (byte)(a[aOffset + i] ^ b[bOffset + i]);
            }
        }
    }
}
