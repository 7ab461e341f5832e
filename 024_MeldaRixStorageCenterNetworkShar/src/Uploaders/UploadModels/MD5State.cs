/*
 * Round-trips a four-field record through a pipe-delimited string. ToString writes
 * Index|ByteOffset|State|TimestampInTicks and FromString splits it back, so State must not contain
 * '|'.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

public class MD5State
{
    public int Index { get; set; }

    public long ByteOffset { get; set; }

    public string State { get; set; }

    public long TimestampInTicks { get; set; }

    public static MD5State FromString(string serialized)
    {
        var splits = serialized.Split('|');
        // More or fewer than four parts throws here; a non-numeric number field makes the Convert
        // call throw instead.
        if (splits.Length != 4)
        {
            throw new ApplicationException("invalid serialized string!");
        }

        return new MD5State {
            Index = Convert.ToInt32(splits[0]),
            ByteOffset = Convert.ToInt64(splits[1]),
            State = splits[2],
            TimestampInTicks = Convert.ToInt64(splits[3]),
        };
    }

    public string ToString()
    {
        return string.Format("{0}|{1}|{2}|{3}", Index, ByteOffset, State, TimestampInTicks);
    }
}
