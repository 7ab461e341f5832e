/*
 * Converts a record of seven fields (two byte offsets, a chunk number, a state string, two bytes
 * and a tick count) to and from one pipe-delimited line, and FromString reads back exactly the
 * field order that ToString writes.
 */
using System;

namespace MeldaRix.Api.Common
{
    /// <summary>
    /// Serializes and Unserializes based on a pipe-delimited format
    /// </summary>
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
            var split = serialized.Split('|');
            // If State itself contains '|', the split gives more than seven pieces and is
            // rejected, so a round-trip works only when State has no pipes; for example
            // "0|8|1|ab|3|4|5" splits into seven.
            if (split.Length != 7)
            {
                throw new System.ApplicationException("invalid serialized string!");
            }    

            return new RC4State()
            {
                OriginalFileByteOffset = Convert.ToInt64(split[0]),
                ChunkedFileByteOffset = Convert.ToInt64(split[1]),
                Chunk = Convert.ToInt32(split[2]),
                State = split[3],
                X = Convert.ToByte(split[4]),
                Y = Convert.ToByte(split[5]),
                TimestampInTicks = Convert.ToInt64(split[6]),
            };
        }

        /// <summary>
        /// Declared with new, so this hides Object.ToString rather than overriding it, and calls
        /// through an object-typed reference use the base method instead.
        /// </summary>
        public new string ToString()
		{
			return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                OriginalFileByteOffset,
                ChunkedFileByteOffset,
                Chunk,
                State,
                X,
                Y,
                TimestampInTicks
            );

		}
	}
}
