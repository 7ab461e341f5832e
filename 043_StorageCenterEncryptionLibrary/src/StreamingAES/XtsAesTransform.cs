using System;
using System.Buffers;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.StreamingAES
{
    public abstract class XtsAesTransform : ICryptoTransform
    {
        /// <summary>
        /// Both transforms are expected to work on 16-byte blocks.
        /// </summary>
        protected const int BlockSize = 16;

        private readonly int _sectorSize;

        private readonly IMemoryOwner<byte> _tweakMemory;

        private readonly ICryptoTransform _dataTransform;
        private readonly ICryptoTransform _tweakTransform;

        /// <summary>
        /// Byte offset of the next block, always a multiple of 16; divided by the sector size it
        /// gives the sector index.
        /// </summary>
        private long _position;

        public int InputBlockSize => BlockSize;
        public int OutputBlockSize => BlockSize;

        protected XtsAesTransform(int sectorSize, ICryptoTransform dataTransform, ICryptoTransform tweakTransform, long initialPosition)
        {
            // sanity checks
            if (sectorSize % BlockSize != 0)
            {
                throw new ArgumentException("sector size must be a multiple of block size");
            }
            if (initialPosition % BlockSize != 0)
            {
                throw new ArgumentException("position must be a multiple of block size");
            }

            _sectorSize = sectorSize;

            _tweakMemory = MemoryPool<byte>.Shared.Rent(BlockSize);

            _dataTransform = dataTransform;
            _tweakTransform = tweakTransform;

            // if we're starting in the middle of a sector, we can't just update the position and call it a day
            // the tweak gets initialized to the starting sector, and once we get at the beginning of the next sector, we increment
            // so compute the partial progress within the current sector, subtract that from the starting position, and let the "normal" increment work

            long sectorPositionDelta = initialPosition % sectorSize;
            _position = initialPosition - sectorPositionDelta;

            // we have to push the data transform the correct number of iterations to get the correct state
            // i guess we could get gnarly with additions and multiplications in GF(2^128)
            // but i don't see any way to do it without rolling our own AES, which is definetly out of scope
            if (sectorPositionDelta > 0)
            {
                using (var throwawayMemoryOwner = MemoryPool<byte>.Shared.Rent(BlockSize))
                {
                    Memory<byte> throwawayMemory = throwawayMemoryOwner.Memory.Slice(0, BlockSize);
                    // Each throwaway block moves the tweak ahead exactly as real data would, so
                    // the first real block gets the right tweak.
                    while (_position < initialPosition)
                    {
                        TransformBlock(throwawayMemory, throwawayMemory);
                    }
                }
            }
        }

        public bool CanReuseTransform => false;

        public bool CanTransformMultipleBlocks => false;

        public abstract int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);

        public abstract byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount);

        protected int TransformBlock(ReadOnlyMemory<byte> input, Memory<byte> output)
        {
            Memory<byte> tweakMemory = _tweakMemory.Memory.Slice(0, BlockSize);
            // The tweak is set up fresh only at a sector boundary; inside a sector it relies on
            // the earlier IncrementTweak steps.
            if (_position % _sectorSize == 0)
            {
                InitializeTweak(tweakMemory, _position / _sectorSize);
            }
            TransformData(input.Span, output, tweakMemory.Span);

            // Incrementing after every block keeps the tweak ready for the next one; at a boundary
            // it is overwritten anyway.
            IncrementTweak(tweakMemory.Span);
            _position += BlockSize;

            return BlockSize;
        }

        private void TransformData(ReadOnlySpan<byte> input, Memory<byte> outputMemory, ReadOnlySpan<byte> tweak)
        {
            // The code in this method could have used _dataTransform.TransformFinalBlock().
            // That method on some platforms is exposed but on others is internal. So I implemented my own using
            // TransformBlock.

            var output = outputMemory.Span;

            // The tweak is applied both before and after the data cipher, which is why the output
            // is used as scratch.
            Xor(input, tweak, output);
            _dataTransform.TransformBlock(outputMemory);
            Xor(output, tweak, output);
        }

        private void InitializeTweak(Memory<byte> tweakMemory, long sector)
        {
            var tweakBytes = tweakMemory.Span;

            // this is really a little-endian 128-bit integer that we have to fill in and then encrypt
            for (int i = 0; i < sizeof(long); i++)
            {
                // For example, sector 258 fills bytes 0 and 1 with 2 and 1, and the rest stay
                // zero.
                tweakBytes[i] = (byte)(sector >> (i * 8));
            }
            // set the rest to 0
            Span<byte> remainingTweakBytes = tweakBytes.Slice(sizeof(long));
            remainingTweakBytes.Clear();

            // The tweak is encrypted in place with the separate tweak transform.
            _tweakTransform.TransformBlock(tweakMemory);
        }


        private static void IncrementTweak(Span<byte> tweak)
        {
            // byte-by-byte increment with "carry"
            // we only use sector numbers here, so we can assume we'll never overflow
            // but we also take the effort to implement the full historically-accurate
            // "carry only 7 bits while multiplying a little-endian 128-bit number by x in GF(2^128)"
            // including a reduction mod an irreducible polynomial when the terms go outside 128 bits

            byte low_bit_previous = 0;
            byte high_bit_previous = 0;

            for (int i = 0; i < tweak.Length; i++)
            {
                ref byte current_byte = ref tweak[i];
                high_bit_previous = (byte)(current_byte >> 7);
                // The top bit of each byte moves into the low bit of the next byte, so the 16
                // bytes shift as one little-endian number.
                current_byte = (byte)((current_byte << 1) | low_bit_previous);
                low_bit_previous = high_bit_previous;
            }

            // The top bit that drops out of the last byte is folded back in with the reduction
            // constant 0x87.
            if (high_bit_previous > 0)
            {
                // this is where the irreducible polynomial comes in
                // x^128 + x^7 + x^2 + x + 1
                // we only reduce the lowest bit, since that's the only one we "carried" outside the 128-bit little-endian integer
                tweak[0] ^= 0b_1000_0111;
            }
        }

        private static void Xor(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> output)
        {
            for (int i = 0; i < a.Length; i++)
            {
                // Output may alias a or b, which is safe because each index is read before it is
                // written.
                output[i] = (byte)(a[i] ^ b[i]);
            }
        }

        public virtual void Dispose()
        {
            // This transform owns both ciphers and disposes them together with the pooled tweak
            // buffer.
            _tweakMemory.Dispose();
            _dataTransform.Dispose();
            _tweakTransform.Dispose();
        }
    }
}
