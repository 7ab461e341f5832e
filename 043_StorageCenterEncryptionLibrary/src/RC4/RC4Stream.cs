using System;
using System.Globalization;
using System.IO;

namespace StorageCenter.EncryptionLibrary.RC4
{
    /// <summary>
    /// Encrypts what is written and decrypts what is read with RC4 (128-bit key), byte for byte,
    /// so the stream keeps the base stream's length and positions. The key stream follows the
    /// position: seeking forward skips key stream, seeking back starts it again from the key (or
    /// from a saved state before the target).
    /// With a state file, the cipher state (position, x, y, S-box) is saved there when the stream
    /// is closed and picked up by the next stream over the same file, so that a file written in
    /// several sessions does not regenerate the key stream from the start.
    /// </summary>
    public class RC4Stream : Stream
    {
        private readonly Stream _baseStream;
        private readonly byte[] _key;
        private readonly string _stateFilePath;
        private readonly bool _disposeBaseStream;

        private RC4128 _rc4;
        private RC4CryptoTransform _cryptor;

        /// <summary>
        /// The offset in the base stream that the cryptor's key stream is at.
        /// </summary>
        private long _keyStreamPosition;

        private bool _disposed;

        public RC4Stream(Stream stream, byte[] key) : this(stream, key, null, false)
        {
        }

        public RC4Stream(Stream stream, byte[] key, bool disposeBaseStream) : this(stream, key, null, disposeBaseStream)
        {
        }

        public RC4Stream(Stream stream, byte[] key, string stateFilePath, bool disposeBaseStream)
        {
            _baseStream = stream ?? throw new ArgumentNullException(nameof(stream));
            _key = key ?? throw new ArgumentNullException(nameof(key));
            _stateFilePath = string.IsNullOrEmpty(stateFilePath) ? null : stateFilePath;
            _disposeBaseStream = disposeBaseStream;

            ResetCryptor();

            long start = _baseStream.CanSeek ? _baseStream.Position : 0;
            if (_stateFilePath != null)
            {
                LoadState(start);
            }

            AdvanceTo(start);
        }

        public override bool CanRead => _baseStream.CanRead;

        public override bool CanSeek => _baseStream.CanSeek;

        public override bool CanWrite => _baseStream.CanWrite;

        public override long Length => _baseStream.Length;

        public override long Position
        {
            get => _keyStreamPosition;
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));

                _baseStream.Position = value;
                AdvanceTo(value);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    Position = offset;
                    break;
                case SeekOrigin.Current:
                    Position = _keyStreamPosition + offset;
                    break;
                default:
                    Position = _baseStream.Length + offset;
                    break;
            }

            return _keyStreamPosition;
        }

        public override void SetLength(long value)
        {
            _baseStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _baseStream.Read(buffer, offset, count);
            if (read > 0)
            {
                _cryptor.TransformBlock(buffer, offset, read, buffer, offset);
                _keyStreamPosition += read;
            }

            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
            {
                return;
            }

            var encrypted = new byte[count];
            _cryptor.TransformBlock(buffer, offset, count, encrypted, 0);
            _keyStreamPosition += count;
            _baseStream.Write(encrypted, 0, count);
        }

        public override void Flush()
        {
            _baseStream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_stateFilePath != null)
                    {
                        SaveState();
                    }

                    _rc4.Dispose();
                    if (_disposeBaseStream)
                    {
                        _baseStream.Dispose();
                    }
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }

        private void ResetCryptor()
        {
            _rc4?.Dispose();
            _rc4 = new RC4128(_key);
            _cryptor = _rc4.GetCryptor();
            _keyStreamPosition = 0;
        }

        /// <summary>
        /// Moves the key stream to position, generating and dropping key stream bytes.
        /// </summary>
        private void AdvanceTo(long position)
        {
            if (position < _keyStreamPosition)
            {
                ResetCryptor();
                if (_stateFilePath != null)
                {
                    LoadState(position);
                }
            }

            var scratch = new byte[64 * 1024];
            while (_keyStreamPosition < position)
            {
                int n = (int)Math.Min(scratch.Length, position - _keyStreamPosition);
                _cryptor.TransformBlock(scratch, 0, n, scratch, 0);
                _keyStreamPosition += n;
            }
        }

        /// <summary>
        /// Takes the saved state when it lies at or before position (it is further along the key
        /// stream than the start, but not past the target).
        /// </summary>
        private void LoadState(long position)
        {
            if (!File.Exists(_stateFilePath))
            {
                return;
            }

            var parts = File.ReadAllText(_stateFilePath).Trim().Split('|');
            if (parts.Length != 4)
            {
                return;
            }

            long savedPosition = long.Parse(parts[0], CultureInfo.InvariantCulture);
            if (savedPosition > position || savedPosition < _keyStreamPosition)
            {
                return;
            }

            byte x = byte.Parse(parts[1], CultureInfo.InvariantCulture);
            byte y = byte.Parse(parts[2], CultureInfo.InvariantCulture);
            byte[] state = Convert.FromBase64String(parts[3]);
            if (state.Length != 256)
            {
                return;
            }

            _cryptor.SetTransformState(x, y, state);
            _keyStreamPosition = savedPosition;
        }

        private void SaveState()
        {
            var text = string.Join("|",
                _keyStreamPosition.ToString(CultureInfo.InvariantCulture),
                _cryptor.X.ToString(CultureInfo.InvariantCulture),
                _cryptor.Y.ToString(CultureInfo.InvariantCulture),
                Convert.ToBase64String(_cryptor.State));
            File.WriteAllText(_stateFilePath, text);
        }
    }
}
