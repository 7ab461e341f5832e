/*
 * Converts between byte arrays and hexadecimal text.
 */
using System.Text;
using System.Globalization;

namespace StorageCenter.EncryptionLibrary
{
    public static class Utils
    {
        /// <summary>
        /// Writes two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff".
        /// </summary>
        public static string BytesToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in data)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads pairs of characters in either case. An odd trailing character is ignored, and a
        /// pair that is not hex throws FormatException.
        /// </summary>
        public static byte[] HexToBytes(string hexString)
        {
            int numBytes = hexString.Length / 2;
            byte[] bytes = new byte[numBytes];
            for (int i = 0; i < numBytes; ++i)
            {
                bytes[i] = byte.Parse(hexString.Substring(i * 2, 2), NumberStyles.HexNumber);
            }

            return bytes;
        }
    }
}
