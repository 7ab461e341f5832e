/*
 * Holds a file position, chunk index, state string, two byte counters and a timestamp, and
 * converts them to and from one pipe-delimited line; ToString writes the fields in the order
 * FromString reads them.
 */
using System;

namespace MeldaRix.Api.Common
{
    public class RC4State
    {
        public long OriginalFileByteOffset { get; set; }
        public long ChunkedFileByteOffset { get; set; }
        public int Chunk { get; set; }
        public string State { get; set; }
        public byte X { get; set; }
        public byte Y { get; set; }
        public long TimestampInTicks { get; set; }

        public static RC4State FromString(string serialized)
        {
            string[] splits = serialized.Split('|');
            // Exactly seven fields are required, so a State containing '|' would split into more
            // pieces and be rejected.
            if (splits.Length != 7) throw new ApplicationException("invalid serialized string!");
            return new RC4State
            {
                OriginalFileByteOffset = Convert.ToInt64(splits[0]),
                ChunkedFileByteOffset = Convert.ToInt64(splits[1]),
                Chunk = Convert.ToInt32(splits[2]),
                State = splits[3],
                X = Convert.ToByte(splits[4]),
                Y = Convert.ToByte(splits[5]),
                TimestampInTicks = Convert.ToInt64(splits[6]),
            };
        }

        public override string ToString()
        {
            // Example: offsets 10 and 20, chunk 3, state "s", X 1, Y 2 and ticks 5 give
            // "10|20|3|s|1|2|5".
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}", OriginalFileByteOffset, ChunkedFileByteOffset, Chunk, State, X, Y, TimestampInTicks);
        }
    }
}
