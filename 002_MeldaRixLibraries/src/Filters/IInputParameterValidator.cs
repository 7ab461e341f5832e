/*
 * Validates request parameters such as upload, download, account, file, queue and item IDs, bucket
 * names, URLs, file names and paths. Most checks are a null test plus an anchored regex. File
 * names are checked by sanitizing and comparing, and base paths by pulling out a bucket segment.
 * The extension methods run any check on a value and invoke a failure callback when it fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.Libraries.Filters
{
    public static class IInputParameterValidatorExtensions
    {
        /// <summary>
        /// A null validationFunc counts as a failure, so the callback still runs; the callback is
        /// only called on failure.
        /// </summary>
        public static bool ValidateParameter<T>(this IInputParameterValidator validator, T value, Func<T, bool> validationFunc, Action<T> validationFailureCallback = null)
        {
            bool isValid = validationFunc != null ? validationFunc.Invoke(value) : false;
            if (!isValid && validationFailureCallback != null)
            {
                validationFailureCallback.Invoke(value);
            }
            return isValid;
        }

        public static void ValidateUploadId(this IInputParameterValidator validator, string uploadId, Action<string> validationFailureCallback)
        {
            // The bool result is discarded, so callers learn of a failed upload ID only through
            // the callback.
            ValidateParameter(validator, uploadId, validator.IsUploadIdValid, validationFailureCallback);
        }
    }

    public class InputParameterValidator : IInputParameterValidator
    {
        private static readonly Regex _uploadIdRegex = new Regex("^[0-9a-z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _downloadIdRegex = new Regex("^[0-9a-z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _refreshUrlRegex = new Regex(@"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])?(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_]*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The ID must start with 'a', or 'A' because the match ignores case, followed by at least
        /// one letter, digit, '_' or '-'.
        /// </summary>
        private static readonly Regex _accountIdRegex = new Regex("^[a][0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _bucketNameRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as account IDs but with a leading 'f' or 'F'; "f" alone fails because at
        /// least one more character is required.
        /// </summary>
        private static readonly Regex _fileIdRegex = new Regex("^[f][0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _queueIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _itemIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _destinationLocationSubdirectoryRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Determines if a uploadId is valid
        /// </summary>
        public bool IsUploadIdValid(string uploadId)
        {
            return uploadId != null && _uploadIdRegex.IsMatch(uploadId);
        }

        public bool IsDownloadIdValid(string downloadId)
        {
            return downloadId != null && _downloadIdRegex.IsMatch(downloadId);
        }

        /// <summary>Determines if a refresh URL is valid </summary>
        public bool IsRefreshUrlValid(string refreshUrl)
        {
            return refreshUrl != null && _refreshUrlRegex.IsMatch(refreshUrl);
        }

        public bool IsAccountIdValid(string accountId)
        {
            return accountId != null && _accountIdRegex.IsMatch(accountId);
        }

        public bool IsBucketNameValid(string bucketName)
        {
            return bucketName != null && _bucketNameRegex.IsMatch(bucketName);
        }

        public bool IsFileIdValid(string fileId)
        {
            return fileId != null && _fileIdRegex.IsMatch(fileId);
        }

        public bool IsFileNameValid(string fileName)
        {
            // A null fileName is invalid. A name is valid only if sanitizing leaves it unchanged
            // and its length is 1 to 256. Leading or trailing spaces or dots, double quotes, or
            // invalid file-name characters all fail it.
            if (fileName == null)
            {
                return false;
            }

            var sanitizedFileName = SanitizeFileName(fileName);
            // Example: "report.txt" is unchanged by sanitizing and passes; "a\"b" becomes "a'b",
            // differs from the input, and fails.
            return (sanitizedFileName.Length > 0 &&
                    sanitizedFileName.Length <= 256 &&
                    string.Equals(fileName, sanitizedFileName));
        }

        public bool IsQueueIdValid(string queueId)
        {
            return queueId != null && _queueIdRegex.IsMatch(queueId);
        }

        public bool IsItemIdValid(string itemId)
        {
            return itemId != null && _itemIdRegex.IsMatch(itemId);
        }

        public bool IsFilePathSourceValid(string filePathSource)
        {
            // file path should not contain any invalid path chars, nor '.' or '~'
            if (string.IsNullOrEmpty(filePathSource))
            {
                return false;
            }

            // The set of invalid path characters depends on the platform the process runs on.
            var invalidPathChars = Path.GetInvalidPathChars();
            foreach (var ch in filePathSource)
            {
                if (invalidPathChars.Contains(ch) ||
                    ch.Equals('.') ||
                    ch.Equals('~') )
                {
                    return false;
                }
            }

            return true;
        }

        public bool IsDestinationLocationSubdirectoryValid(string destinationLocationSubdirectory)
        {
            return destinationLocationSubdirectory != null && _destinationLocationSubdirectoryRegex.IsMatch(destinationLocationSubdirectory);
        }

        /// <summary>
        /// The last backslash-separated segment that is not empty, "s3" or "azure" is validated as
        /// a bucket name, so "\\s3\\mybucket\\" checks "mybucket". A null basePath throws from
        /// Split.
        /// </summary>
        public bool IsBasePathValid(string basePath)
        {
            // extract the bucket name
            var paths = basePath.Split('\\');
            foreach (var path in paths)
            {
                if (path != "" && path != "s3" && path != "azure")
                {
                    basePath = path;
                }
            }

            return IsBucketNameValid(basePath);
        }

        public string SanitizeFileName(string filename)
        {
            // Only leading and trailing spaces and dots are trimmed; inner ones stay.
            filename = filename.Trim(new char[] { ' ', '.' });
            StringBuilder sb = new StringBuilder(filename.Length);
            var invalidFileChars = Path.GetInvalidFileNameChars();
            foreach (var ch in filename)
            {
                // A double quote becomes a single quote; other invalid file-name characters are
                // dropped. Example: " \"a\".txt." becomes "'a'.txt".
                if (ch == '"')
                {
                    sb.Append('\'');
                }
                else if (!invalidFileChars.Contains(ch))
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }
}
