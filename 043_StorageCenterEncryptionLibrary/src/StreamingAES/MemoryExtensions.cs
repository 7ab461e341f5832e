/*
 * Lets array-based ICryptoTransform calls run over Memory and ReadOnlyMemory values. GetArray
 * returns a disposable owner. If the memory already wraps an array, the owner reuses that segment.
 * Otherwise it rents a pooled array and copies the data in. For writable memory the owner copies
 * the rented contents back when disposed, so the TransformBlock helpers' results reach the
 * caller's memory only when their using blocks end. After dispose, an owner's ArraySegment throws
 * ObjectDisposedException.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace StorageCenter.EncryptionLibrary.StreamingAES
{
    public static class MemoryExtensions
    {
        public static IArraySegmentOwner<T> GetArray<T>(this ReadOnlyMemory<T> memory)
        {
            // TryGetArray succeeds when the memory is backed by a managed array, so the segment
            // points at the caller's own storage and no pooled copy is made.
            if (MemoryMarshal.TryGetArray(memory, out var arraySegment))
            {
                return new ArraySegmentOwner<T>(arraySegment);
            }
            else
            {
                return new RentedArraySegmentOwner<T>(memory);
            }
        }

        public static IArraySegmentOwner<T> GetArray<T>(this Memory<T> memory)
        {
            // TryGetArray takes a ReadOnlyMemory, so the read-only view is used only for this
            // check; the fallback keeps the writable value so results can be copied back.
            ReadOnlyMemory<T> asReadOnly = memory;
            if (MemoryMarshal.TryGetArray(asReadOnly, out var arraySegment))
            {
                return new ArraySegmentOwner<T>(arraySegment);
            }
            else
            {
                return new RentedWriteableArraySegmentOwner<T>(memory);
            }
        }

        public static int TransformBlock(this ICryptoTransform transform, Memory<byte> data)
        {
            // The same segment is given as input and output, so the block is transformed in place;
            // for memory not backed by an array, the rented copy is written back to data when
            // owner is disposed.
            using (var owner = data.GetArray())
            {
                return transform.TransformBlock(owner.ArraySegment.Array, owner.ArraySegment.Offset, owner.ArraySegment.Count, owner.ArraySegment.Array, owner.ArraySegment.Offset);
            }
        }

        public static int TransformBlock(this ICryptoTransform transform, ReadOnlyMemory<byte> input, Memory<byte> output)
        {
            using (var inputOwner = input.GetArray())
            using (var outputOwner = output.GetArray())
            {
                return transform.TransformBlock(inputOwner.ArraySegment.Array, inputOwner.ArraySegment.Offset, inputOwner.ArraySegment.Count, outputOwner.ArraySegment.Array, outputOwner.ArraySegment.Offset);
            }
        }

        private class ArraySegmentOwner<T> : IArraySegmentOwner<T>
        {
            /// <summary>
            /// Null marks the owner as disposed, which makes the getter throw.
            /// </summary>
            protected ArraySegment<T>? _arraySegment;

            public ArraySegment<T> ArraySegment
            {
                get
                {
                    if (!_arraySegment.HasValue)
                    {
                        throw new ObjectDisposedException(nameof(IArraySegmentOwner<T>));
                    }
                    return _arraySegment.Value;
                }
            }

            public ArraySegmentOwner(ArraySegment<T> arraySegment)
            {
                _arraySegment = arraySegment;
            }

            public virtual void Dispose()
            {
                // The array belongs to the caller here, so dispose only drops the reference.
                _arraySegment = null;
            }
        }

        private class RentedArraySegmentOwner<T> : ArraySegmentOwner<T>
        {
            public RentedArraySegmentOwner(ReadOnlyMemory<T> memory) : base(Rent(memory.Length))
            {
                // The base constructor has already stored the rented segment, so the caller's data
                // can be copied into it here.
                memory.CopyTo(ArraySegment.AsMemory());
            }

            private static ArraySegment<T> Rent(int length)
            {
                // The pool may return a longer array than requested; if a request for 20 returned
                // 32 bytes, Count would still be 20.
                return new ArraySegment<T>(ArrayPool<T>.Shared.Rent(length), 0, length);
            }

            public override void Dispose()
            {
                // Reading the field rather than the property lets a second Dispose see null and
                // skip returning the array again.
                var arrayToReturn = _arraySegment?.Array;
                if (arrayToReturn != null)
                {
                    ArrayPool<T>.Shared.Return(arrayToReturn);
                }
                base.Dispose();
            }
        }

        private class RentedWriteableArraySegmentOwner<T> : RentedArraySegmentOwner<T>
        {
            private Memory<T>? _memory;

            public RentedWriteableArraySegmentOwner(Memory<T> memory) : base(memory)
            {
                _memory = memory;
            }

            public override void Dispose()
            {
                if (_memory is Memory<T> memory)
                {
                    // Copy-back must run before base.Dispose returns the array and clears the
                    // segment; clearing _memory stops a repeated Dispose from copying again.
                    ArraySegment.AsMemory().CopyTo(memory);
                    _memory = null;
                }
                base.Dispose();
            }
        }
    }
}
