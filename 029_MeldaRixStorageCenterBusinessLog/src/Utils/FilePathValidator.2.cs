/*
 * Treats a file path as unsafe when it is blank or, after one URL decode, holds a parent-directory
 * step, a leading slash, a drive root, or a still-encoded dot-dot-slash left over from double
 * encoding.
 */
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class FilePathValidator : IFilePathValidator
    {
        private static readonly Regex PathTraversalRegex = new Regex(@"(\.\.[\\/])|(\.\.$)|(^[\\/])|([a-zA-Z]:[\\/])|(%2e%2e%2f)|(%2e%2e%5c)", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromMilliseconds(250));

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
