using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SharePointConnector.Util
{
    public static class FileUtility
    {
        /// <summary>
        /// A name fit for a file system: separators and ':' '|' become '-', '*' '?' '<' '>' go, '"' becomes "'", any other
        /// character a file name may not hold goes, and trailing spaces and periods are cut.
        /// </summary>
        public static string FormatForFileSystem(string input)
        {
            input = input.Replace(@"\", "-");
            input = input.Replace("/", "-");
            input = input.Replace(":", "-");
            input = input.Replace("*", "");
            input = input.Replace("?", "");
            input = input.Replace("\"", "'");
            input = input.Replace("<", "");
            input = input.Replace(">", "");
            input = input.Replace("|", "-");

            string unsafeRegexChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            input = Regex.Replace(input, string.Format("[{0}]+", unsafeRegexChars), "");

            do
            {
                input = input.Trim().TrimEnd('.');
            } while (input.Length > 0 && Char.IsWhiteSpace(input[input.Length - 1]));

            return input;
        }
    }
}
