using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.Libraries.Filters
{
        public class InputParameterValidator : IInputParameterValidator
        {
                /// <summary>
                /// The id patterns allow only letters, digits, underscore and hyphen, and need at
                /// least one character. IgnoreCase makes the a-z ranges also match upper case.
                /// </summary>
                static readonly Regex _uploadIdRegex = new Regex("^[0-9a-z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _downloadIdRegex = new Regex("^[0-9a-z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>
                /// Accepts the http, https, ftp or ftps scheme, followed by a host that begins and
                /// ends with a letter or digit.
                /// </summary>
                static readonly Regex _refreshUrlRegex = new Regex(@"^(ht|f)tp(s?)\:\/\/[0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])?(:(0-9)*)*(\/?)([a-zA-Z0-9\-\.\?\,\'\/\\\+&%\$#_]*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                /// <summary>
                /// Account ids must start with 'a' and file ids with 'f', in either case, and need
                /// at least one more character, so "a" alone fails.
                /// </summary>
                static readonly Regex _accountIdRegex = new Regex("^[a][0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _bucketNameRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _fileIdRegex = new Regex("^[f][0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _queueIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _itemIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                static readonly Regex _destinationLocationSubdirectoryRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

                /// <summary>
                /// Validates the 'upload id' standard input parameter
                /// </summary>
                public bool IsUploadIdValid(string uploadId)
                {
                        return uploadId != null && _uploadIdRegex.IsMatch(uploadId);
                }

                /// <summary>
                /// Validates the 'download id' standard input parameter
                /// </summary>
                public bool IsDownloadIdValid(string downloadId)
                {
                        return downloadId != null && _downloadIdRegex.IsMatch(downloadId);
                }

                /// <summary>
                /// Validates the 'refresh url' standard input parameter
                /// </summary>
                public bool IsRefreshUrlValid(string refreshUrl)
                {
                        return refreshUrl != null && _refreshUrlRegex.IsMatch(refreshUrl);
                }

                /// <summary>
                /// Validates the 'account id' standard input parameter
                /// </summary>
                public bool IsAccountIdValid(string accountId)
                {
                        return accountId != null && _accountIdRegex.IsMatch(accountId);
                }

                /// <summary>
                /// Validates the 'bucket name' standard input parameter
                /// </summary>
                public bool IsBucketNameValid(string bucketName)
                {
                        return bucketName != null && _bucketNameRegex.IsMatch(bucketName);
                }

                /// <summary>
                /// Validates the 'file id' standard input parameter
                /// </summary>
                public bool IsFileIdValid(string fileId)
                {
                        return fileId != null && _fileIdRegex.IsMatch(fileId);
                }

                /// <summary>
                /// Validates the 'file name'
                /// </summary>
                public bool IsFileNameValid(string fileName)
                {
                        // Like the id checks, a null name is invalid.
                        if (fileName == null)
                        {
                                return false;
                        }
                        var sanitizedName = SanitizeFileName(fileName);
                        // A name is valid only if sanitizing leaves it unchanged and 1 to 256
                        // characters long. " a.txt" fails because the leading space is trimmed,
                        // and a name containing a double quote fails because the quote becomes an
                        // apostrophe.
                        return sanitizedName.Length != 0 && sanitizedName.Length <= 256 &&
                                string.Equals(fileName, sanitizedName) ? true : false;
                }

                /// <summary>
                /// Validates the 'queue id' standard input parameter
                /// </summary>
                public bool IsQueueIdValid(string queueId)
                {
                        return queueId != null && _queueIdRegex.IsMatch(queueId);
                }
                
                /// <summary>
                /// Validates the 'item id' standard input parameter
                /// </summary>
                public bool IsItemIdValid(string itemId)
                {
                        return itemId != null && _itemIdRegex.IsMatch(itemId);
                }
                
                /// <summary>
                /// Validates the 'file path source' standard input parameter
                /// </summary>
                public bool IsFilePathSourceValid(string filePathSource)
                {
                        if (String.IsNullOrEmpty(filePathSource))
                        {
                                return false;
                        }
                        
                        //Get the invalid path chars and check against them using LINQ
                        char[] invalidPathChars = Path.GetInvalidPathChars();
                        // The invalid set depends on the running platform. Every '.' is rejected,
                        // not only ".." segments, so "dir/a.txt" also fails.
                        foreach (char c in filePathSource)
                        {
                                // Check if the character is in the array of invalid chars. Also check for dot segments
                                if (invalidPathChars.Contains(c) || c.Equals('.') || c.Equals('~'))
                                {
                                        return false;
                                }
                        }
                        return true;
                }
                
                /// <summary>
                /// Validates the 'subdirectory location' standard input parameter
                /// </summary>
                public bool IsDestinationLocationSubdirectoryValid(string destinationLocationSubdirectory)
                {
                        return destinationLocationSubdirectory != null && _destinationLocationSubdirectoryRegex.IsMatch(destinationLocationSubdirectory);
                }

                /// <summary>
                /// Validates the 'base path' standard input parameter
                /// </summary>
                public bool IsBasePathValid(string basePath)
                {
                        // Keeps the last backslash-separated segment that is not empty, "s3" or
                        // "azure", and checks it as a bucket name. For example, @"azure\files\"
                        // gives "files". If every segment is skipped, the whole input is checked,
                        // so "s3" passes. Forward slashes are not split on.
                        string[] splitTest = basePath.Split(@"\", StringSplitOptions.None);
                        foreach (string s in splitTest)
                        {
                                if (s != "" && s != "s3" && s != "azure")
                                        basePath = s;
                        }
                        return IsBucketNameValid(basePath);
                }

                /// <summary>
                /// Sanitizes filenames provided by users.  Since Windows support is required, and a file cannot
                /// contain a double quotation mark in the filename, this will strip all invalid characters defined
                /// for Windows file systems and substitute the single quotation mark for the double quotation mark.
                /// </summary>
                public string SanitizeFileName(string filename)
                {
                        // Spaces and dots are trimmed from both ends before filtering, so ". a.txt
                        // ." becomes "a.txt". The quote test runs before the invalid-character
                        // test so that a quote becomes an apostrophe and is not dropped.
                        filename = filename.Trim(new char[] { ' ', '.' });
                        StringBuilder sb = new StringBuilder(filename.Length);
                        char[] invalids = Path.GetInvalidFileNameChars();
                        foreach (char c in filename)
                        {
                                if (c == '\"')
                                        sb.Append('\'');
                                else if (!invalids.Contains(c))
                                        sb.Append(c);
                        }
                        return sb.ToString();
                }
        }
}
