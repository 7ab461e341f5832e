/*
 * Presents a sector-encrypted base stream as a plaintext stream and holds one sector at a time in
 * _buffer. Reads pull a whole sector from the base stream in ReadSector, decrypt it with the
 * sector index as the tweak, and serve bytes from the buffer. Writes fill the buffer, and
 * WriteSector encrypts it and puts it back at that sector's offset. The last sector goes through
 * TransformFinalSector; in write mode it is produced only by Dispose calling FlushFinalBlock.
 * Position, _currentSector, _bufferPos and the buffer flags are shared by every member and must
 * stay in step.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using StorageCenter.EncryptionLibrary.Model;

namespace StorageCenter.EncryptionLibrary.AES
{
    public class XtsCryptoStream : Stream
    {
        private readonly Stream _baseStream;

        private readonly Xts _xts;

        private readonly CryptoStreamMode _mode;

        private readonly bool _disposeBaseStream;

        /// <summary>
        /// Plaintext of the sector in hand, exactly SectorSize bytes long. Unused bytes past
        /// _bufferBytesLoaded are kept zeroed.
        /// </summary>
        private byte[] _buffer;

        /// <summary>
        /// Sector index used as the XTS tweak. After a full sector is loaded or written it is
        /// incremented, so it then names the next sector; WriteSector recomputes it from the base
        /// position.
        /// </summary>
        private ulong _currentSector;

        /// <summary>
        /// Set when the buffer holds bytes the base stream does not have yet.
        /// </summary>
        private bool _bufferDirty;

        /// <summary>
        /// Set when _buffer was filled by ReadSector. The base stream then sits after that sector.
        /// </summary>
        private bool _bufferLoaded;

        private int _bufferPos;

        private bool _disposed = false;

        private bool _flushedFinalBlock = false;
        
        /// <summary>
        /// Number of valid plaintext bytes in _buffer. It is less than SectorSize only for the last
        /// sector.
        /// </summary>
        private int _bufferBytesLoaded;
        
        /// <summary>
        /// Created lazily by the first read or length query, then reused for every later sector.
        /// </summary>
        private XtsCryptoTransform _decryptor;
        
        private XtsCryptoTransform _encryptor;

        public const int DEFAULT_SECTOR_SIZE = 512;

        public int SectorSize { get; private set; }

        internal XtsCryptoStream(Stream s, Xts xts, int sectorSize, CryptoStreamMode mode, bool disposeStream)
        {
            // Sectors must hold whole 16-byte AES blocks.
            if (sectorSize % 16 != 0)
            {
                throw new ApplicationException($"sectorSize is not a multiple of an 16 bytes!");
            }
            
            this._xts = xts;
            this._baseStream = s;
            SectorSize = sectorSize;
            this._mode = mode;
            this._buffer = new byte[SectorSize];
            _bufferBytesLoaded = 0;
            this._disposeBaseStream = disposeStream;
        }

        public static long CalculateEncryptedLength(long unencryptedLength)
        {
            // Rounds up to the next 16-byte boundary and always adds at least one block. For
            // example, 100 gives (6+1)*16 = 112, and 96 gives 112 as well.
            var result = (unencryptedLength / 16 + 1) * 16; // The last sector always contains an authentication tag
            return result;
        }

        private long BaseLength
        {
            get { return _baseStream.Length; }
        }

        protected ulong CurrentSector
        {
            get { return _currentSector; }
        }

        public override bool CanRead
        {
            get { return _baseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _baseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return _baseStream.CanWrite; }
        }

        public override long Length
        {
            get
            {
                // In read mode the plaintext length is not stored anywhere, so it is found by
                // decrypting the last sector.
                if (_mode.HasFlag(CryptoStreamMode.Read))
                {
                    // When the buffer already holds the short last sector, its start plus the
                    // loaded byte count is the answer, and no extra read is needed.
                    if (BaseLength/SectorSize == (long) _currentSector && _bufferBytesLoaded < SectorSize)
                    {
                        // The current sector is the last sector.
                        if (_bufferLoaded || _bufferDirty)
                        {
                            return (long) _currentSector*SectorSize + _bufferBytesLoaded;
                        }
                    }
    
                    // _baseStream may have trailing bytes which is not a full block.
                    var oldPosition = _baseStream.Position;
                    // With 512-byte sectors, a base length of 1100 gives a final sector of 76
                    // bytes starting at 1024 (index 2). A length of 1024 gives 512 bytes starting
                    // at 512 (index 1).
                    var finalSectorSize = _baseStream.Length%SectorSize;
                    if (finalSectorSize == 0)
                        finalSectorSize = SectorSize;
                    var finalSectorPosition = _baseStream.Seek(_baseStream.Length - finalSectorSize,
                        SeekOrigin.Begin); // Seek to the start of the final sector.
                    var finalSectorIndex = (ulong) (finalSectorPosition/SectorSize);
                    var buffer = new byte[SectorSize];
                    int totalBytesRead = 0;
                    var cnt = SectorSize;
                    while (cnt > 0)
                    {
                        // Force reading the entire buffer (since it is a stream and not a single buffer read operation).
                        var read = _baseStream.Read(buffer, totalBytesRead, cnt);
                        if (read == 0) break;
                        totalBytesRead += read;
                        cnt -= read;
                    }
    
                    if (_decryptor == null)
                    {
                        _decryptor = _xts.GetDecryptor();
                    }
    
                    // Only the final sector's decrypted size varies. Every earlier sector
                    // contributes exactly SectorSize plaintext bytes.
                    var decrypted = _decryptor.TransformFinalSector(buffer, 0, totalBytesRead, finalSectorIndex);
    
                    var length = finalSectorPosition + decrypted.Length;
                    Array.Resize(ref buffer, 0);
                    Array.Resize(ref decrypted, 0);
    
                    // Restores the base position so the getter does not disturb later reads.
                    _baseStream.Position = oldPosition;
                    return length;
                }
                else
                {
                    // In write mode this returns the encrypted size computed from the base length,
                    // not a plaintext length.
                    return CalculateEncryptedLength(_baseStream.Length);
                }
            }
        }

        public override long Position
        {
            get
            {
                // A loaded sector leaves the base stream after it, so the sector start is
                // recovered by rounding. With a base position of 1024 this gives ceil(2-1)*512 =
                // 512; with a short last sector ending at 700 it gives ceil(0.37)*512 = 512.
                if (_bufferLoaded)
                {
                    return (long) Math.Ceiling(_baseStream.Position/(double) SectorSize - 1)*SectorSize + _bufferPos;
                }
                return _baseStream.Position + _bufferPos;
            }
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException("value");

                // Splits the target into a sector-aligned base offset and an offset inside that
                // sector. For example, 1300 becomes 1024 + 276.
                var padding = value % SectorSize;
                var basePosition = value - padding;

                ValidateSizeMultiple(basePosition);

                if (_bufferLoaded)
                {
                    int currentBasePosition = (int)Math.Ceiling(_baseStream.Position / (double)SectorSize - 1) * SectorSize;
                    // A target strictly inside the loaded sector only moves _bufferPos. Any other
                    // target reloads a sector.
                    if (value > currentBasePosition && value < currentBasePosition + SectorSize)
                    {
                        // Only the buffer position changes.
                        _bufferPos = (int) padding;
                        return;
                    }
                }
                
                var newCurrentSector = (ulong) (value/SectorSize);

                // The isLastSector test compares the sector count of the stored length against the
                // dirty sector's index.
                if (_currentSector != newCurrentSector && _bufferDirty)
                {
                    // The dirty sector has to be encrypted and written before moving to another sector.
                    var isLastSector = BaseLength/SectorSize == (long) _currentSector;
                    WriteSector(isLastSector);
                }

                _baseStream.Position = basePosition;
                _currentSector = newCurrentSector;
                // ReadSector decrypts the target sector into the buffer. If that sector is full,
                // it also advances _currentSector past it.
                ReadSector();
                _bufferPos = (int) padding;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long targetPosition;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    targetPosition = offset;
                    break;
                case SeekOrigin.End:
                    // Measured from BaseLength, the stored length; a negative offset moves back
                    // from the end.
                    targetPosition = BaseLength + offset;
                    break;
                default: //SeekOrigin.Current
                    targetPosition = Position + offset;
                    break;
            }

            if (targetPosition == Position)
                return Position; // Silently ignores (null operation).

            Position = targetPosition; // Use the property.

            // When seeking from the end, the buffer position is relative to the loaded bytes.
            if (origin == SeekOrigin.End)
            {
                // Seeking from the end lands on the last sector. Here the padding set by the
                // setter is replaced by the decrypted byte count plus the offset, because the
                // stored tail is longer than its plaintext.
                _bufferPos = _bufferBytesLoaded + (int) offset;
            }

            return Position;
        }

        public override void SetLength(long value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            
            // Growing is ignored. Only truncation to at most the stored length plus the buffered
            // bytes is carried out.
            var baseLength = BaseLength + _bufferBytesLoaded;
            if (value > baseLength)
            {
                // NO OP
                return;
            }
            
            // Without a loaded buffer, the sector holding the new end is loaded first, unless the
            // current sector is the target and already holds dirty data.
            if (!_bufferLoaded)
            {
                var newSector = value/SectorSize;
                var isNewSector = false;
                if (newSector != (long) _currentSector)
                {
                    isNewSector = true;
                }
                else if (!_bufferDirty)
                {
                    isNewSector = true;
                }

                if (isNewSector)
                {
                    Seek(value, SeekOrigin.Begin);
                    // After the seek loads a full sector the base sits after it, so this rounds
                    // back to its index. With a value of 600 and 512-byte sectors the index is 1,
                    // and the buffer keeps 600-512 = 88 bytes.
                    _currentSector = (ulong) (Math.Ceiling(_baseStream.Position/(double) SectorSize) - 1);
                }
            }
            
            var bufferBasePosition = (int) _currentSector * SectorSize;
            _bufferBytesLoaded = (int) (value - bufferBasePosition);
            _bufferPos = (int) (value - bufferBasePosition);
            _baseStream.SetLength(value);
        }

        /// <summary>
        /// Initiaites decryption of the stream.
        /// As data is decrypted, the caller must track how much has been read and how much is left.
        /// It will return 0 only when there is nothing more to decrypt.
        /// Not doing so may result it the last bits being decrypted even when nothing is read or more being read than what is required.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Position is a plaintext offset, while the base length includes the stored tail. The
            // truncation below compares these two values.
            var startPos = Position;
            if (startPos + count > _baseStream.Length &&
                _mode.HasFlag(CryptoStreamMode.Read)) // If trying to read after the final sector, 
                                                      // which is actually an authentication tag, truncate the behavior.
            {
                count = (int) (_baseStream.Length - startPos);
            }

            if (count == 0) return 0;

            if (!_bufferLoaded)
                ReadSector();
            int totalBytesRead = 0;
            while (count > 0)
            {
                // In the short last sector, reading stops at the last decrypted byte instead of at
                // SectorSize.
                if (_bufferBytesLoaded != SectorSize)
                {
                    count = Math.Min(count, _bufferBytesLoaded - _bufferPos);
                }
                var bytesToRead = Math.Min(count, SectorSize - _bufferPos);
                if (bytesToRead > buffer.Length)
                {
                    bytesToRead = buffer.Length;
                }
                // The loop ends here when the buffer is exhausted. This also happens at end of
                // stream, where ReadSector returns without refilling and leaves _bufferPos at
                // SectorSize.
                if (bytesToRead <= 0) break;
                Buffer.BlockCopy(_buffer, _bufferPos, buffer, offset, bytesToRead);
                offset += bytesToRead;
                _bufferPos += bytesToRead;
                count -= bytesToRead;
                totalBytesRead += bytesToRead;
                if (_bufferPos%buffer.Length == 0)
                    count = 0; // Prevents reading into to the next sector.
                // Reaching the sector end pulls in and decrypts the next sector. Any dirty data in
                // the buffer is written back first.
                if (_bufferPos == SectorSize)
                    ReadSector();
            }
            return totalBytesRead;
        }

        public Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            return ReadAsync(buffer, offset, count, CancellationToken.None);
        }

        /// <summary>
        /// Same steps as Read, but sectors are loaded with ReadSectorAsync and the cancellation
        /// token is passed to the base stream.
        /// </summary>
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            var startPos = Position;
            if (startPos + count > _baseStream.Length &&
                _mode.HasFlag(CryptoStreamMode.Read)) // If trying to read after the final sector, 
                                                      // which is actually an authentication tag, truncate the behavior.
            {
                count = (int) (_baseStream.Length - startPos);
            }

            if (count == 0) return 0;

            if (!_bufferLoaded)
                await ReadSectorAsync(cancellationToken).ConfigureAwait(false);
            int totalBytesRead = 0;
            while (count > 0)
            {
                if (_bufferBytesLoaded != SectorSize)
                {
                    count = Math.Min(count, _bufferBytesLoaded - _bufferPos);
                }

                var bytesToRead = Math.Min(count, SectorSize - _bufferPos);
                if (bytesToRead > buffer.Length)
                {
                    bytesToRead = buffer.Length;
                }

                if (bytesToRead <= 0) break;
                Buffer.BlockCopy(_buffer, _bufferPos, buffer, offset, bytesToRead);
                offset += bytesToRead;
                _bufferPos += bytesToRead;
                count -= bytesToRead;
                totalBytesRead += bytesToRead;
                if (_bufferPos%buffer.Length == 0)
                    count = 0; // Prevents reading into to the next sector.
                if (_bufferPos == SectorSize)
                    await ReadSectorAsync(cancellationToken).ConfigureAwait(false);
            }
            return totalBytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Copies at most up to the sector end on each pass. With 512-byte sectors, _bufferPos
            // at 500 and 30 bytes to write, 12 bytes fill the sector and it is written; the next
            // pass loads the following sector and takes the remaining 18.
            while (count > 0)
            {
                if (!_bufferLoaded)
                    ReadSector();
                int bytesToCopy = Math.Min(count, SectorSize - _bufferPos);
                Buffer.BlockCopy(buffer, offset, _buffer, _bufferPos, bytesToCopy);
                // The valid length only grows, so overwriting the middle of a sector keeps its
                // later bytes.
                _bufferBytesLoaded = Math.Max(_bufferBytesLoaded, _bufferPos + bytesToCopy);
                offset += bytesToCopy;
                _bufferPos += bytesToCopy;
                count -= bytesToCopy;
                _bufferDirty = true;
                // New data means the final block must be produced again on dispose.
                _flushedFinalBlock = false;
                
                if (_bufferPos == SectorSize)
                    WriteSector();
            }
        }

        public Task WriteAsync(byte[] buffer, int offset, int count)
        {
            return WriteAsync(buffer, offset, count, CancellationToken.None);
        }

        /// <summary>
        /// Same steps as Write, but sectors are written with WriteSectorAsync and the cancellation
        /// token is passed to the base stream.
        /// </summary>
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            while (count > 0)
            {
                if (!_bufferLoaded)
                    await ReadSectorAsync(cancellationToken).ConfigureAwait(false);
                var bytesToCopy = Math.Min(count, SectorSize - _bufferPos);
                Buffer.BlockCopy(buffer, offset, _buffer, _bufferPos, bytesToCopy);
                _bufferBytesLoaded = Math.Max(_bufferBytesLoaded, _bufferPos + bytesToCopy);
                offset += bytesToCopy;
                _bufferPos += bytesToCopy;
                count -= bytesToCopy;
                _bufferDirty = true;
                _flushedFinalBlock = false;
                if (_bufferPos == SectorSize)
                    await WriteSectorAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes nothing. A partly filled sector reaches the base stream only when it fills, when
        /// Position moves to another sector, or on Dispose.
        /// </summary>
        public override void Flush()
        {

        }

        protected override void Dispose(bool disposing)
        {
            // FlushFinalBlock must run before _xts is disposed and before _disposed is set,
            // because it uses the encryptor and throws once the stream is marked disposed.
            if (!_disposed)
            {
                if(!_flushedFinalBlock)
                    FlushFinalBlock();

                _xts.Dispose();
                Array.Resize(ref _buffer, 0);
                if (_disposeBaseStream)
                {
                    _baseStream?.Dispose();
                }

                base.Dispose(disposing);
                _disposed = true;
            }
        }

        private void FlushFinalBlock()
        {
            if(_flushedFinalBlock)
                throw new NotSupportedException("This method cannot be called twice.");
            if(_disposed)
                throw new NotSupportedException("XtsCryptoStream was disposed.");
            // In read mode only the flag is set; decrypting the last sector in ReadSector also
            // sets it.
            if (_mode.HasFlag(CryptoStreamMode.Write))
            {
                var isLastSector = false;
                if (_bufferLoaded)
                {
                    // A loaded buffer is the last sector when its index, recovered from the base
                    // position, matches _currentSector.
                    isLastSector = (int)Math.Ceiling(_baseStream.Position / (double)SectorSize) - 1  == (long)_currentSector;
                }
                else
                {
                    // Otherwise the buffer is last when no stored sector lies at or after
                    // _currentSector.
                    isLastSector = (ulong)(BaseLength / SectorSize) <= _currentSector;
                    if (isLastSector && !_bufferDirty && _bufferPos == 0 && (ulong)(BaseLength % SectorSize) > 0)
                        // The incomplete last sector has already been written.
                        isLastSector = false; 
                }
                
                // With 512-byte sectors, writing 1000 bytes stores sector 0 and leaves 488 dirty
                // bytes at sector 1, which go out through TransformFinalSector. Writing exactly
                // 1024 leaves a clean, empty sector 2 that still counts as last, so a final
                // transform of zero bytes is written.
                if (isLastSector || _bufferDirty)
                    WriteSector(isLastSector);
            }

            _flushedFinalBlock = true;
        }

        private void ValidateSizeMultiple(long value)
        {
            if (value % SectorSize != 0)
            {
                throw new ArgumentException(String.Format("Value needs to be a multiple of {0}", SectorSize));
            }
        }

        private async Task ReadSectorAsync(CancellationToken cancellationToken)
        {
            // Same steps as ReadSector, with awaited base reads and WriteSectorAsync for dirty
            // data.
            if (_bufferLoaded)
            {
                if (_bufferDirty)
                {
                    await WriteSectorAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            var bytesRead = 0;
            var count = _buffer.Length;
            while (count > 0)
            {
                // Force reading the entire buffer (since it is a stream and not a single buffer read operation).
                var read = await _baseStream.ReadAsync(_buffer, bytesRead, count, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                bytesRead += read;
                count -= read;
            }

            if (bytesRead == 0)
            {
                if (_mode.HasFlag(CryptoStreamMode.Read)) //OnRead
                {
                    return; //EOF, hopefully!
                }
                else if(_mode == CryptoStreamMode.Write) //Nothing to load past the end
                {
                    return;
                }
            }

            if (_mode.HasFlag(CryptoStreamMode.Read)) //OnRead
            {
                if (_decryptor == null)
                {
                    _decryptor = _xts.GetDecryptor();
                }
                
                if (_baseStream.Position == _baseStream.Length)
                {
                    var final = _decryptor.TransformFinalSector(_buffer, 0, bytesRead, _currentSector);
                    bytesRead = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, bytesRead);
                    Array.Resize(ref final, 0);
                    _flushedFinalBlock = true;
                }
                else
                {
                    bytesRead = _decryptor.TransformSector(_buffer, 0, bytesRead, _buffer, 0, _currentSector);
                }
            }
            else
            {
                if (_encryptor == null)
                {
                    _encryptor = _xts.GetEncryptor();
                }

                if (bytesRead != SectorSize)
                {
                    var final = _encryptor.TransformFinalSector(_buffer, 0, bytesRead,_currentSector);
                    bytesRead = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, bytesRead);
                    Array.Resize(ref final, 0);
                    _flushedFinalBlock = true;
                }
                else
                {
                    bytesRead = _encryptor.TransformSector(_buffer, 0, bytesRead, _buffer, 0, _currentSector);
                }
            }

            if (bytesRead >= SectorSize)
            {
                _currentSector++;
            }

            if (bytesRead != SectorSize)
            {
                // for the last sectors, there is typically fewer bytes read
                Array.Clear(_buffer, bytesRead, _buffer.Length - bytesRead);
            }

            _bufferLoaded = true;
            _bufferPos = 0;
            _bufferDirty = false;
            _bufferBytesLoaded = bytesRead;
        }

        private void ReadSector()
        {
            // Dirty data is written back as a regular sector before the buffer is overwritten, so
            // the base position has moved past it by the time the next read starts.
            if (_bufferLoaded)
            {
                if (_bufferDirty)
                {
                    WriteSector(false);
                }
            }

            // Reads until the sector is full or the base stream ends.
            var bytesRead = 0;
            var count = _buffer.Length;
            while (count > 0)
            {
                // Force reading the entire buffer (since it is a stream and not a single buffer read operation).
                var read = _baseStream.Read(_buffer, bytesRead, count);
                if (read == 0) break;
                bytesRead += read;
                count -= read;
            }

            // At the end of the base stream, read mode returns without marking a sector loaded.
            // Write mode returns too: the sector being written starts empty, and its final block is
            // written on dispose.
            if (bytesRead == 0)
            {
                if (_mode.HasFlag(CryptoStreamMode.Read)) //OnRead
                {
                    return; //EOF, hopefully!
                }
                else if(_mode == CryptoStreamMode.Write) //Nothing to load past the end
                {
                    return;
                }
            }

            // A Read flag means decryption, even when Write is also set.
            if (_mode.HasFlag(CryptoStreamMode.Read)) //OnRead
            {
                if (_decryptor == null)
                {
                    _decryptor = _xts.GetDecryptor();
                }
                
                // The sector that ends at the end of the base stream is the final one, whose
                // decrypted size comes from TransformFinalSector.
                if (_baseStream.Position == _baseStream.Length)
                {
                    var final = _decryptor.TransformFinalSector(_buffer, 0, bytesRead, _currentSector);
                    bytesRead = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, bytesRead);
                    Array.Resize(ref final, 0);
                    _flushedFinalBlock = true;
                }
                else
                {
                    bytesRead = _decryptor.TransformSector(_buffer, 0, bytesRead, _buffer, 0, _currentSector);
                }
            }
            else
            {
                if (_encryptor == null)
                {
                    _encryptor = _xts.GetEncryptor();
                }

                if (bytesRead != SectorSize)
                {
                    var final = _encryptor.TransformFinalSector(_buffer, 0, bytesRead, _currentSector);
                    bytesRead = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, bytesRead);
                    Array.Resize(ref final, 0);
                    _flushedFinalBlock = true;
                }
                else
                {
                    bytesRead = _encryptor.TransformSector(_buffer, 0, bytesRead, _buffer, 0, _currentSector);
                }
            }

            // The index advances only when a full sector was produced. After a short final sector,
            // _currentSector still names it.
            if (bytesRead >= SectorSize)
            {
                _currentSector++;
            }

            if (bytesRead != SectorSize)
            {
                // for the last sectors, there is typically fewer bytes read
                Array.Clear(_buffer, bytesRead, _buffer.Length - bytesRead);
            }

            _bufferLoaded = true;
            _bufferPos = 0;
            _bufferDirty = false;
            _bufferBytesLoaded = bytesRead;
        }

        private async Task WriteSectorAsync(CancellationToken cancellationToken, bool writeLastSector = false)
        {
            // Same steps as WriteSector, with an awaited base write.
            if (_bufferLoaded)
            {
                _currentSector = (ulong)((int)Math.Ceiling(_baseStream.Position / (double)SectorSize) - 1);
                _baseStream.Position = (long)_currentSector * SectorSize;
            }
            var bytesToWrite = _bufferPos;
            if (_bufferBytesLoaded > _bufferPos)
            {
                bytesToWrite = _bufferBytesLoaded;
            }

            int encryptedLength;
            if (!_mode.HasFlag(CryptoStreamMode.Write))
            {
                throw new ApplicationException(
                    "Invalid Usage of XtxCryptoStream! It appears you are operating in Read mode, however you have tried to write bytes to the stream.");
            }
            else
            {
                if (_encryptor == null)
                {
                    _encryptor = _xts.GetEncryptor();
                }

                if (writeLastSector)
                {
                    var final = _encryptor.TransformFinalSector(_buffer, 0, bytesToWrite, _currentSector);
                    encryptedLength = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, encryptedLength);
                    Array.Resize(ref final, 0);
                }
                else
                {
                    encryptedLength = _encryptor.TransformSector(_buffer, 0, bytesToWrite, _buffer, 0, _currentSector);
                }
            }

            await _baseStream.WriteAsync(_buffer, 0, encryptedLength, cancellationToken).ConfigureAwait(false);
            if (bytesToWrite >= SectorSize)
            {
                _currentSector++;
            }

            _bufferDirty = false;
            _bufferLoaded = false;
            _bufferPos = 0;
            _bufferBytesLoaded = 0;
            Array.Clear(_buffer, 0, SectorSize);
        }

        private void WriteSector(bool writeLastSector = false)
        {
            // A loaded sector leaves the base stream after it, so the index is recovered and the
            // base is rewound before overwriting. A base position of 1024 gives ceil(2)-1 = 1, so
            // the write starts at 512.
            if (_bufferLoaded)
            {
                _currentSector = (ulong)((int)Math.Ceiling(_baseStream.Position / (double)SectorSize) - 1);
                _baseStream.Position = (long)_currentSector * SectorSize;
            }
            var bytesToWrite = _bufferPos;
            //Make sure writing all bytes in the buffer
            if (_bufferBytesLoaded > _bufferPos)
            {
                bytesToWrite = _bufferBytesLoaded;
            }

            int encryptedLength;
            // Writing requires the Write flag. A stream opened only for reading throws here when a
            // dirty sector is about to be written.
            if (!_mode.HasFlag(CryptoStreamMode.Write))
            {
                throw new ApplicationException(
                "Invalid Usage of XtxCryptoStream! It appears you are operating in Read mode, however you have tried to write bytes to the stream.");
            }
            else
            {
                if (_encryptor == null)
                {
                    _encryptor = _xts.GetEncryptor();
                }

                if (writeLastSector)
                {
                    var final = _encryptor.TransformFinalSector(_buffer, 0, bytesToWrite, _currentSector);
                    encryptedLength = final.Length;
                    Buffer.BlockCopy(final, 0, _buffer, 0, encryptedLength);
                    Array.Resize(ref final, 0);
                }
                else
                {
                    encryptedLength = _encryptor.TransformSector(_buffer, 0, bytesToWrite, _buffer, 0, _currentSector);
                }
            }

            _baseStream.Write(_buffer, 0, encryptedLength);
            // A full sector moves on to the next index. A short final sector keeps its index.
            if (bytesToWrite >= SectorSize)
            {
                _currentSector++;
            }

            // The buffer is left empty and unloaded, so the next Read or Write loads the following
            // sector first.
            _bufferDirty = false;
            _bufferLoaded = false;
            _bufferPos = 0;
            _bufferBytesLoaded = 0;
            Array.Clear(_buffer, 0, SectorSize);
        }
    }
}
