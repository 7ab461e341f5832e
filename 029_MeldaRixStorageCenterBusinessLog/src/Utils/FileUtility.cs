/*
 * Reads and writes small text files asynchronously, through either a caller-supplied reader or
 * writer or one opened on the path. Reading joins the lines after trimming spaces, carriage
 * returns, line feeds and nulls from their ends, so line breaks are lost. A missing file reads as
 * an empty string. IO failures are logged and rethrown in both directions.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class FileUtility : IFileUtility
    {
        private readonly ILogger<FileUtility> _logger;

        public FileUtility() : this(new SzcLogger<FileUtility>()) {}

        public FileUtility(ILogger<FileUtility> logger)
		{
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        ///     Reads a text file if it exists, using the given reader when there is one.
        /// </summary>
        public async Task<string> ReadFromFileAsync(string path, System.IO.StreamReader reader)
        {
            var retString = new StringBuilder();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // A supplied reader is used but not disposed, and the path then serves only
                    // for the existence check.
                    if (reader != null)
                    {
                        string text;
                        while ((text = await reader.ReadLineAsync().ConfigureAwait(true)) != null)
                        {
                            // Example: lines " ab " and "cd\0" produce "abcd".
                            text = text.Trim(' ', '\r', '\n', '\0');
                            retString.Append(text);
                        }
                    }
                    else
                    {
                        using (var streamReader = new StreamReader(path))
                        {
                            string text;
                            while ((text = await streamReader.ReadLineAsync().ConfigureAwait(true)) != null)
                            {
                                text = text.Trim(' ', '\r', '\n', '\0');
                                retString.Append(text);
                            }

                        }
                    }
                }
                else
                {
                    _logger.LogDebug("ReadFromFileAsync - File does not exist: {Path}", path);
                    return string.Empty;
                }
            }
            catch (IOException)
            {
                _logger.LogDebug("ReadFromFileAsync - Error reading from file: {Path}", path);
                throw;
            }
            return retString.ToString();
        }

        public async Task WriteToFileAsync(string data, string path, StreamWriter writer)
        {
            try
            {
                // A missing file makes the method return without writing or logging; it never
                // creates the file.
                if (System.IO.File.Exists(path))
                {
                    if (writer == null)
                    {
                        // Passing false overwrites, so the file ends up holding only data plus a
                        // newline.
                        using (var streamWriter = new StreamWriter(path, false))
                        {
                            await streamWriter.WriteLineAsync(data).ConfigureAwait(true);
                        }
                    }
                    else
                    {
                        // The supplied writer is neither flushed nor disposed here; that stays
                        // with the caller.
                        await writer.WriteLineAsync(data).ConfigureAwait(true);
                    }
                }
            }
            catch (IOException)
            {
                // Log the error and rethrow
                _logger.LogError("FileUtility:: WriteToFileAsync Error writing to file: {Path}", path);
                throw;
            }
        }
    }
}
