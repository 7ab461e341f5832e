using System;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// One saved hash checkpoint, in the form "Index|ByteOffset|State|TimestampInTicks".
    /// </summary>
    public class MD5State
    {
        public int Index { get; set; }

        public long ByteOffset { get; set; }

        public string State { get; set; }

        public long TimestampInTicks { get; set; }

        /// <summary>
        /// Converts from this object from a string created by ToString
        /// </summary>
        /// <param name="serialized">string created by ToString</param>
        /// <returns></returns>
        public static MD5State FromString(string serialized)
        {
            var parts = serialized.Split('|');

            // Any '|' inside State would change the number of parts and make the parse fail.
            if (parts.Length != 4)
            {
                throw new ApplicationException("invalid serialized string!");
            }

            return new MD5State
            {
                Index = Convert.ToInt32(parts[0]),
                ByteOffset = Convert.ToInt64(parts[1]),
                State = parts[2],
                TimestampInTicks = Convert.ToInt64(parts[3])
            };
        }

        /// <summary>
        /// Converts this object to a "pipe" delimited string representation
        /// </summary>
        /// <returns></returns>
        public string ToString()
        {
            return $"{Index}|{ByteOffset}|{State}|{TimestampInTicks}";
        }
    }
}
