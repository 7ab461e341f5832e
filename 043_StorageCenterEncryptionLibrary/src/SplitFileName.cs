/*
 * Builds and parses chunk file names of the form ch_<index>_<count>_<name>, which may follow a
 * directory prefix. GetChunkName creates such a name and IsMultiPartFilename recognises one. The
 * other methods split the name on underscores to recover the file name, list every sibling chunk
 * or derive a short local name. Names without the pattern pass through unchanged.
 */
using System;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace StorageCenter.EncryptionLibrary
{
    public class SplitFileName
    {
        private SplitFileName()
        {
        }

        /// <summary>
        /// Matches ch_ followed by two digit groups, either at the start or right after a slash or
        /// backslash, ignoring case.
        /// </summary>
        public static bool IsMultiPartFilename(string filename)
        {
            return Regex.IsMatch(filename, @"(^|[\\/])ch_[0-9]+_[0-9]+_", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Splits on every underscore and returns the fourth token, so "dir/ch_2_5_abc_def" yields
        /// "abc". Names that are not chunk names are returned as given.
        /// </summary>
        public static string GetFileIdFromMultiPartFilename(string fileName)
        {
            string returnVal = fileName;

            if (IsMultiPartFilename(fileName))
            {
                int chunkStart = fileName.ToLower().IndexOf("ch_");
                // Position zero means there is no prefix to strip.
                if (chunkStart > 0)
                {
                    fileName = fileName.Substring(chunkStart);
                }

                string[] tokens = fileName.Split(cSeparator);
                if (tokens.Length >= 4)
                {
                    returnVal = tokens[3];
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Rebuilds one path per chunk from 1 up to the count, keeping the prefix and the name. For
        /// example, "d/ch_2_3_f_a" gives "d/ch_1_3_f_a", "d/ch_2_3_f_a" and "d/ch_3_3_f_a". A count
        /// of 0 gives an empty array.
        /// </summary>
        public static string[] GetMultiPartFilePaths(string path)
        {
            if (IsMultiPartFilename(path))
            {
                string temp = "";
                int chunkStart = path.ToLower().IndexOf("ch_");
                if (chunkStart > 0)
                {
                    temp = path.Substring(0, chunkStart);
                    path = path.Substring(chunkStart);
                }

                // The limit of 4 parts keeps any underscores inside the file name in the last
                // part.
                string[] parts = path.Split(new char[] { cSeparator }, 4);
                // The regex guarantees digits, but a count too large for int still throws
                // OverflowException.
                int numOfChunks = int.Parse(parts[2]);
                ArrayList paths = new ArrayList();

                for (int x = 1; x < (numOfChunks + 1); x++)
                {
                    paths.Add($"{temp}{parts[0]}_{x}_{parts[2]}_{parts[3]}");
                }

                return (string[])paths.ToArray(typeof(string));
            }
            else
            {
                return new string[] { path };
            }
        }

        /// <summary>
        /// Returns the directory of localFile joined with the 4-character hash of the file name,
        /// then "$" and the chunk index. For example, ch_2_3_a with local file C:\tmp\x gives
        /// C:\tmp\3t3a$2. Throws ArgumentException when localFile has no directory.
        /// </summary>
        public static string GetShortName(string chunkPath, string localFile)
        {
            if (IsMultiPartFilename(chunkPath))
            {
                int chunkStart = chunkPath.ToLower().IndexOf("ch_");
                if (chunkStart > 0)
                {
                    chunkPath.Substring(0, chunkStart); //temp
                    chunkPath = chunkPath.Substring(chunkStart);
                }

                string[] parts = chunkPath.Split(new char[] { cSeparator }, 4);
                return Path.Combine(
                    Path.GetDirectoryName(localFile)
                        ?? throw new ArgumentException("not a local file path", nameof(localFile)),
                    GetHashString(parts[3]) + "$" + parts[1]);
            }

            return chunkPath;
        }

        /// <summary>
        /// DJB hash: starts at 5381, and for each character multiplies by 33 and adds the character
        /// code, wrapping modulo 2^32. The result keeps only the lowest four base-36 digits, using
        /// the divisors 46656 (36^3), 1296 (36^2) and 36. For "a", 5381*33+97 = 177670, whose
        /// digits are 3, 29, 3 and 10, giving "3t3a".
        /// </summary>
        public static string GetHashString(string data)
        {
            uint nHash = DJB_INIT;

            char[] arData = data.ToCharArray();
            for (int i = 0; i < arData.Length; i++)
            {
                nHash = ((nHash * DJB_MULTIPLIER) + arData[i]);
            }

            //convert to base36 characters and only return what's needed
            return new string(
                                                new char[]
                                                {
                                                        CHARS[(int)((nHash / 46656) % 36)]
                                                    , CHARS[(int)((nHash / 1296) % 36)]
                                                    , CHARS[(int)((nHash / 36) % 36)]
                                                    , CHARS[(int)(nHash % 36)]
                                                }
                        );
        }

        /// <summary>
        /// The index comes before the count, so ("f", 2, 3) gives "ch_2_3_f", the layout the
        /// parsing methods above expect.
        /// </summary>
        public static string GetChunkName(string fileName, int currentChunk, int numOfChunks)
        {
            return (String.Concat("ch_"
                                  , currentChunk
                                  , "_"
                                  , numOfChunks
                                  , "_"
                                  , fileName));
        }

        const char cSeparator = '_';
        const uint DJB_INIT = 5381;
        const uint DJB_MULTIPLIER = 33;
        const string BASE36CHARS = "0123456789abcdefghijklmnopqrstuvwxyz";
        static char[] CHARS = BASE36CHARS.ToCharArray();
    }
}
