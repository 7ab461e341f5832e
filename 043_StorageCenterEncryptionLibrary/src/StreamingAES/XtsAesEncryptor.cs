/*
 * Encrypts XTS-AES in 16-byte blocks, handing each full block to the base class, which applies the
 * sector tweak and advances the position. The final call pads the leftover bytes into one more
 * block. Whenever the input length is a multiple of 16, that last block is all padding.
 */
using System;
using System.Buffers;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.StreamingAES
{
    public class XtsAesEncryptor : XtsAesTransform
    {
        public XtsAesEncryptor(int sectorSize, ICryptoTransform dataTransform, ICryptoTransform tweakTransform, long initialPosition)
            : base(sectorSize, dataTransform, tweakTransform, initialPosition)
        {
        }

        public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // Only exact full blocks are accepted, since the base advances the position by one
            // block per call.
            if (inputCount != BlockSize)
            {
                throw new ArgumentException($"expected exactly {BlockSize} bytes; got {inputCount}");
            }
            Memory<byte> input = new Memory<byte>(inputBuffer, inputOffset, BlockSize);
            Memory<byte> output = new Memory<byte>(outputBuffer, outputOffset, BlockSize);
            return TransformBlock(input, output);
        }

        public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // Fewer than 16 bytes always fit in one padded block; zero is allowed.
            if (inputCount >= BlockSize)
            {
                throw new ArgumentException($"expected less than {BlockSize} bytes; got {inputCount}");
            }

            Memory<byte> input = new Memory<byte>(inputBuffer, inputOffset, inputCount);
            byte[] output = new byte[BlockSize];
            TransformFinalBlock(input, output);
            return output;
        }

        private void TransformFinalBlock(ReadOnlyMemory<byte> input, Memory<byte> output)
        {
            using (var paddedInputMemoryOwner = MemoryPool<byte>.Shared.Rent(BlockSize))
            {
                // The pool may return more than 16 bytes, so the slice keeps padding and
                // encryption to one block.
                Memory<byte> paddedInputMemory = paddedInputMemoryOwner.Memory.Slice(0, BlockSize);

                Pad(input.Span, paddedInputMemory.Span);

                TransformBlock(paddedInputMemory, output);
            }
        }

        private void Pad(ReadOnlySpan<byte> input, Span<byte> paddedInput)
        {
            input.CopyTo(paddedInput);
            Span<byte> paddingBytes = paddedInput.Slice(input.Length);
            // Each pad byte holds the pad length: 5 input bytes leave 11 bytes of value 11, and 0
            // bytes give 16 bytes of value 16.
            paddingBytes.Fill((byte)(BlockSize - input.Length));
        }
    }
}
