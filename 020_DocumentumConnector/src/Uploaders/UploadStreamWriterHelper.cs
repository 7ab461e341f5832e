using System;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// Helper class to execute single or chunked file writes with byte streams
    /// 
    /// Chunked file uploads can contain extra "packaging" in the stream which is the "true" byte offset
    /// We need both
    /// </summary>
    public class UploadStreamWriterHelper
    {
        public byte[] Buffer { get; set; }
        public string FilePath { get; set; }
        public long OriginalStreamOffset { get; set; }
        public long SeekPosition { get; set; }
        public int ChunkNumber { get; set; }
        public bool WriteChunkHeader { get; set; }
        public UploadStreamWriterHelper() { }
        /// <summary>
        /// Uses one value for both offsets when the stream has no extra packaging.
        /// </summary>
        public UploadStreamWriterHelper(byte[] buffer, string filePath, long offsetAndSeekPosition) : this(buffer, filePath, offsetAndSeekPosition, offsetAndSeekPosition) { }
        public UploadStreamWriterHelper(byte[] buffer, string filePath, long originalStreamOffset, long seekPosition)
        {
            Buffer = buffer;
            FilePath = filePath;
            OriginalStreamOffset = originalStreamOffset;
            SeekPosition = seekPosition;
        }
    }
}
