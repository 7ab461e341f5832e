namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    /// A range of bytes of a file: Length bytes from offset Start. End is the offset of the last
    /// byte (inclusive, as in an HTTP Range header).
    /// </summary>
    public class ByteRange
    {
        public ByteRange(long start, long length)
        {
            Start = start;
            Length = length;
        }

        public long Start { get; }

        public long Length { get; }

        public long End => Start + Length - 1;
    }
}
