/*
 * Exposes memory as an array segment and releases that view on dispose.
 */
using System;

namespace StorageCenter.EncryptionLibrary.StreamingAES
{
    public interface IArraySegmentOwner<T> : IDisposable
    {
        ArraySegment<T> ArraySegment { get; }
    }
}
