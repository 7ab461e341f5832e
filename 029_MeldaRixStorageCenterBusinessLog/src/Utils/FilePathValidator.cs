/*
 * Flags a path as traversal when it is blank or, after one URL decode, contains a parent step, a
 * trailing "..", a leading slash, a drive root, or a doubly encoded "../" or "..\" sequence.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class FilePathValidator : IFilePathValidator
    {
        private static readonly Regex PathTraversalRegex = new Regex(
            @"(\.\.[\\/])|(\.\.$)|(^[\\/])|([a-zA-Z]:[\\/])|(%2e%2e%2f)|(%2e%2e%5c)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(250)); // timeout after .25 secs.

        public bool IsPathTraversal(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return true;
            }

            var decodedPath = WebUtility.UrlDecode(filePath);
            return PathTraversalRegex.IsMatch(decodedPath);
        }
    }
}
