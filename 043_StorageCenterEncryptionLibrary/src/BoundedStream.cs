/*
 * Wraps another stream so that at most a fixed number of bytes can be read from it, letting a
 * caller hand out one section of a larger stream. The wrapper is read-only and forward-only, so
 * seeking, writing, SetLength and setting Position all throw NotSupportedException.
 */
using System;
using System.IO;

namespace StorageCenter.EncryptionLibrary
{
    /// <summary>
    /// Reads at most length bytes from the inner stream, from where it stands, and disposes the
    /// inner stream with itself.
    /// </summary>
    public class BoundedStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _length;
        /// <summary>
        /// Counts only the bytes returned through this wrapper, not the inner stream's own
        /// position.
        /// </summary>
        private long _position;
        private bool _disposed;

        public BoundedStream(Stream inner, long length)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // A zero or negative length makes every Read return 0 at once.
            _length = length;
        }

        public override bool CanRead => _inner.CanRead;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // For example, with length 100, 90 already read and count 4096, the inner stream is
            // asked for 10. The cast is in range because the minimum never exceeds count.
            long left = _length - _position;
            if (left <= 0 || count <= 0)
            {
                return 0;
            }

            int read = _inner.Read(buffer, offset, (int)Math.Min(count, left));
            // A short read from the inner stream advances by what it gave, so an inner end before
            // length simply ends reading early.
            _position += read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The flag keeps the inner stream from being disposed a second time on repeated
            // Dispose calls.
            if (!_disposed && disposing)
            {
                _inner.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
