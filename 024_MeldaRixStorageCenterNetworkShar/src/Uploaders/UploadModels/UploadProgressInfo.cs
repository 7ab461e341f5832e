using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

// Tracks the bytes uploaded per index.
public class UploadProgressInfo
{
    // The number of the thread in the total number of threads
    public int Index { get; set; }
    /// <summary>
    /// Absolute start position of the write within the upload file.
    /// </summary>
    public long ByteOffset { get; set; }

    // The number of bytes that was submitted in the request.
    public long Length { get; set; }
    public long TimestampInTicks { get; set; }

    /// <summary>
    /// Requires exactly four pipe-separated fields and throws otherwise, as it also does on bad
    /// numbers, so it never returns null.
    /// </summary>
    public static UploadProgressInfo FromString(string serialized)
    {
        var bits = serialized.Split('|');
        if (bits.Length != 4)
            throw new ApplicationException("invalid serialized string!");

        var state = new UploadProgressInfo
        {
            Index = Convert.ToInt32(bits[0]),
            ByteOffset = Convert.ToInt64(bits[1]),
            Length = Convert.ToInt64(bits[2]),
            TimestampInTicks = Convert.ToInt64(bits[3])
        };

        return state;
    }

    /// <summary>
    /// Same field order that FromString reads.
    /// </summary>
    public new string ToString()
    {
        var result = string.Format("{0}|{1}|{2}|{3}",
            Index,
            ByteOffset,
            Length,
            TimestampInTicks);
        return result;
    }
}
