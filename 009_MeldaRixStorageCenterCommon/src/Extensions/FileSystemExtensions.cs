using System;
using System.IO;

namespace MeldaRix.StorageCenter.Common.Extensions
{
    public static class FileSystemExtensions
    {
        /// <summary>
        /// A null or bare file name such as "a.txt" throws PathEmptyException. A root such as C:\
        /// returns without creating anything.
        /// </summary>
        public static void EnsureDirectoryExists(this string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (dir.HasNoValue()) // no directory provided; for relative path this means the file to be created is in the CWD anyway and we are fine; for absolute paths this means the path consists of root only and is wrong instead
            {
                if (Path.IsPathRooted(path)) return; // path is okay.

                throw new Exceptions.PathEmptyException($"Directory name cannot be extracted from {path}");
            }
            
            // CreateDirectory also builds any missing parent folders.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
            
        /// <summary>
        /// Takes the directory separator, trims any existing separator and appends it (for Windows yield: back-slash).
        /// </summary>
        /// <param name="path"></param>
        /// <returns>path that definitely ends in a directory separator.</returns>
        public static string EnsureEndsWithDirectorySeparator(this string path)
        {
            // Only the platform separator is trimmed, so "C:\data\\" becomes "C:\data\".
            return $"{path.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        }
    }
}
