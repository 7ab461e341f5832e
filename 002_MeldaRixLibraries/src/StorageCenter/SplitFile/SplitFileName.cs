using System;
using System.Collections;
using System.IO;

namespace MeldaRix.Libraries.StorageCenter.SplitFile;

public class SplitFileName
{
    private SplitFileName() { }

    private static int ChunkPrefixIndex(string path)
    {
        int start = path.LastIndexOfAny(new[] { '/', '\\' }) + 1;
        return path.Substring(start).StartsWith("ch_", StringComparison.OrdinalIgnoreCase) ? start : -1;
    }


    public static bool IsMultiPartFilename(string filename)
    {
        // Case-insensitive match at the start of the file name only, so "ch_" inside a folder
        // name does not count.
        return (ChunkPrefixIndex(filename) != -1);
    }

    public static string[] GetMultiPartFilePaths(string path)
    {
        if (IsMultiPartFilename(path))
        {
            string buckPath = "";

            // With i == 0 there is no prefix, and path is used whole.
            int i = ChunkPrefixIndex(path);
            if (i > 0)
            {
                buckPath = path.Substring(0, i);
                path = path.Substring(i);
            }

            // parts[3] holds the whole file name, including any further underscores.
            string[] parts = path.Split(new[] { '_' }, 4); //0=ch  1=chunk number 2=total chunks 3=fileName

            // Throws FormatException if the third field is not a number.
            int totalChunks = int.Parse(parts[2]);

            var chunks = new ArrayList();

            // One-based numbering, as '#' gets in Split. For example, "bk/ch_2_3_a.bin" yields
            // bk/ch_1_3_a.bin, bk/ch_2_3_a.bin and bk/ch_3_3_a.bin.
            for (int count = 1; count < totalChunks + 1; count++)
            {
                chunks.Add($"{buckPath}{parts[0]}_{count}_{parts[2]}_{parts[3]}");
            }

            return ((string[])chunks.ToArray(typeof(string)));
        }

        return (new string[] { path });
    }

    public static string GetShortName(string chunkPath, string localFile)
    {
        if (IsMultiPartFilename(chunkPath))
        {
            int i = ChunkPrefixIndex(chunkPath);
            if (i > 0)
            {
                var buckPath = chunkPath.Substring(0, i);
                chunkPath = chunkPath.Substring(i);
            }

            string[] parts = chunkPath.Split(new[] { '_' }, 4); //0=ch  1=chunk number 2=total chunks 3=fileName

            // Short name: the hash of the file name, then "$", then the chunk number, placed in
            // localFile's folder. For example, "ch_2_3_a" gives "3t3a$2".
            return Path.Combine(Path.GetDirectoryName(localFile), GetHashString(parts[3]) + "$" + parts[1]);
        }

        return chunkPath;
    }

    //Generate a 4 character hash string deterministically from a data string.  The
    //hash base is 36 (26 alphabetical + 10 numerical) and would theoretically be able to produce 36^4 or 1,679,616 unique
    //strings.
    public static string GetHashString(string data)
    {
        var hashBase = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Each step computes h = h * 33 + c with uint wraparound. Only the low four base-36 digits
        // are used, so different names can collide. For example, "a": 5381 * 33 + 97 = 177670,
        // whose digits 3, 29, 3, 10 give "3t3a".
        uint h = 5381;
        char[] ca = data.ToCharArray();
        for (var i = 0; i < ca.Length; i += 1)
        {
            h = ((h * 33) & 0xffffffff) + ca[i];
        }

        return (new string(
            new[]
            {
                    hashBase[(int)((h / 36 / 36 / 36) % 36)],
                    hashBase[(int)((h / 36 / 36) % 36)],
                    hashBase[(int)((h / 36) % 36)],
                    hashBase[(int)(h % 36)]
            }));
    }

    public static string GetChunkName(string fileName, int currentChunk, int numOfChunks)
    {
        // The number goes in as given. GetMultiPartFilePaths produces one-based numbers.
        return ($"ch_{currentChunk}_{numOfChunks}_{fileName}");
    }
}
