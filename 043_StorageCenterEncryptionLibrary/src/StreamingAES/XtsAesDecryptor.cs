using System;
using System.Buffers;
using System.IO;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.StreamingAES
{
    /// <summary>
    /// Decryption holds back one block so that only the real last block has its padding checked and
    /// removed.
    /// </summary>
    public class XtsAesDecryptor : XtsAesTransform
    {
        private readonly IMemoryOwner<byte> _bufferedBlockMemory;
        /// <summary>
        /// Empty until the first block arrives; after that it always holds the most recent
        /// ciphertext block.
        /// </summary>
        private Memory<byte> _bufferedBlock;

        public XtsAesDecryptor(int sectorSize, ICryptoTransform dataTransform, ICryptoTransform tweakTransform, long initialPosition)
            : base(sectorSize, dataTransform, tweakTransform, initialPosition)
        {
            _bufferedBlockMemory = MemoryPool<byte>.Shared.Rent(BlockSize);
        }

        /// <summary>
        /// Only single 16-byte blocks are accepted; CanTransformMultipleBlocks is false, so a
        /// stream hands them over one at a time.
        /// </summary>
        public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (inputCount != BlockSize)
            {
                throw new ArgumentException($"expected exactly {BlockSize} bytes; got {inputCount}");
            }
            Memory<byte> input = new Memory<byte>(inputBuffer, inputOffset, BlockSize);
            Memory<byte> output = new Memory<byte>(outputBuffer, outputOffset, BlockSize);
            // The return value is 0 for the first block and 16 afterwards, because output lags the
            // input by one block.
            return TransformNonFinalBlock(input, output);
        }

        private int TransformNonFinalBlock(ReadOnlyMemory<byte> input, Memory<byte> output)
        {
            // because we don't know whether this is the last block, we can't decide whether to strip the padding
            // alternatively, the caller could tell us somehow

            // so we buffer the last block and process the next-to-last block first
            // when the final block comes in, we process the buffered block, then process the final block and strip the padding

            // unfortunately this copy (and extra buffer) probably means we lose some of the potential performance
            // benefits of the single-shot encryption/decryption vs. stream processing
            // this puts a lot more load on the GC

            int bytesWritten = _bufferedBlock.IsEmpty ? 0 : TransformBlock(_bufferedBlock, output);

            // The slice is needed because the pool may rent more than 16 bytes.
            _bufferedBlock = _bufferedBlockMemory.Memory.Slice(0, BlockSize);
            input.CopyTo(_bufferedBlock);

            return bytesWritten;
        }

        public override byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            // we assume we get called as TransformFinalBlock(someData, someOffset, 0), because we need the entire block to decrypt
            // in case it's a "currentStream" from CryptoStream that's empty

            if (inputCount != 0)
            {
                throw new ArgumentException($"expected 0 bytes; got {inputCount}");
            }
            if (_bufferedBlock.IsEmpty)
            {
                // An input with no blocks at all is rejected here, since every encrypted stream
                // ends with at least one padded block.
                throw new InvalidOperationException("expected to have one block buffered");
            }

            using (var outputBlockMemory = MemoryPool<byte>.Shared.Rent(BlockSize))
            {
                Memory<byte> outputMemory = outputBlockMemory.Memory.Slice(0, BlockSize);
                int bytesWritten = TransformFinalBlock(_bufferedBlock, outputMemory);
                // For example, with a padding byte of 4 this returns a 12-byte array.
                return outputMemory.Slice(0, bytesWritten).ToArray();
            }
        }

        private int TransformFinalBlock(ReadOnlyMemory<byte> input, Memory<byte> outputMemory)
        {
            // The tweak position advances here, so this must run exactly once, for the held block.
            TransformBlock(input, outputMemory);
            var output = outputMemory.Span;

            // strip off padding
            byte paddingByte = output[output.Length - 1];
            // Valid padding values run from 1 to 16; 16 means the whole block is padding.
            if (paddingByte == 0 || paddingByte > BlockSize)
            {
                // note that PKC5Padding only gives a block of zeros if you're encrypting an exact multiple of the block size
                // so we'll never produce an all-padding block
                throw new InvalidDataException("bad padding value!");
            }
            Span<byte> paddingBytes = output.Slice(output.Length - paddingByte);
            for (int i = 0; i < paddingBytes.Length; i++)
            {
                if (paddingBytes[i] != paddingByte)
                {
                    // weird padding, bad!
                    throw new InvalidDataException("bad padding value!");
                }
            }

            // we don't need to slice `output` here since the caller did that to give us outputMemory
            return BlockSize - paddingByte;
        }

        public override void Dispose()
        {
            _bufferedBlockMemory.Dispose();
            base.Dispose();
        }
    }
}
