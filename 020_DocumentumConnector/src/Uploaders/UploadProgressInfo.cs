/*
 * Holds one record of a written upload chunk (index, byte offset, length and timestamp ticks) and
 * converts it to and from a single pipe-separated line. UploadFileWrapper appends these lines to
 * upload.info and reads them back to find where chunks landed.
 */
namespace DocumentumConnector.Uploaders
{
    using System;

    /// <summary>
    /// This class formalizes how chunked file uploads are saved and read
    /// </summary>
    public class UploadProgressInfo
    {
        public int Index { get; set; }
        public long ByteOffset { get; set; }
        public long Length { get; set; }
        public long TimestampInTicks { get; set; }
        
        public static UploadProgressInfo FromString(string serialized)
        {
            var tok = serialized.Split('|');
            // A line must split into exactly four fields. Non-numeric fields make the Convert
            // calls throw rather than return null.
            if (tok.Length != 4) throw new ApplicationException("invalid serialized string!");
            var progressInfo = new UploadProgressInfo
                              {
                                  Index = Convert.ToInt32(tok[0]),
                                  ByteOffset = Convert.ToInt64(tok[1]),
                                  Length = Convert.ToInt64(tok[2]),
                                  TimestampInTicks = Convert.ToInt64(tok[3])
                              };
            return progressInfo;
        }

        /// <summary>
        /// Writes the same field order that FromString expects, for example
        /// "2|131072|65536|&lt;ticks&gt;".
        /// </summary>
        public string ToString()
            => string.Format("{0}|{1}|{2}|{3}", Index, ByteOffset, Length, TimestampInTicks);
    }
}
