/*
 * Reads and writes small text files asynchronously, either through a caller-supplied reader or
 * writer or by opening the path itself. Reading joins all lines into one string, trimming spaces,
 * CR, LF and NUL from the ends of each; writing replaces the content with one line. Both act only
 * when the file at path already exists, and both log and then rethrow an IOException.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IO = System.IO;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    /// <inheritdoc />
    public class FileUtility : IFileUtility
    {
        private readonly ILogger<FileUtility> _logger;
        public FileUtility() : this(new SzcLogger<FileUtility>())
        {

        }

        /// <summary>
        /// A null logger throws ArgumentNullException; the parameterless constructor supplies an
        /// SzcLogger.
        /// </summary>
        public FileUtility(ILogger<FileUtility> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<string> ReadFromFileAsync(string path, IO.StreamReader reader)
        {
            // Line breaks are dropped, so the lines " ab" and "cd" read back as "abcd".
            var retString = new StringBuilder();

            try
            {
                // The existence check applies to path even when a reader is supplied; a missing
                // file yields an empty string without touching the reader.
                if (IO.File.Exists(path))
                {
                    if (reader == null)
                    {
                        using (var reader2 = new IO.StreamReader(path))
                        {
                            string line2;
                            while ((line2 = await reader2.ReadLineAsync()) != null)
                            {
                                line2 = line2.Trim(new char[] { ' ', '\r', '\n', '\0' });
                                retString.Append(line2);
                            }
                        }

                        return retString.ToString();
                    }

                    string line;
                    // A supplied reader is consumed to its end but not disposed; the caller owns
                    // it.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        // Remove any substitues for line breaks.
                        line = line.Trim(new char[] { ' ', '\r', '\n', '\0' });
                        retString.Append(line);
                    }

                    return retString.ToString();
                }
                else
                {
                    _logger.LogDebug("ReadFromFileAsync - File does not exist: {Path}", path);
                }
            }
            catch (IO.IOException)
            {
                _logger.LogDebug("ReadFromFileAsync - Error reading from file: {Path}", path);
                throw;
            }

            return string.Empty;
        }

        /// <inheritdoc />
        public async Task WriteToFileAsync(string data, string path, IO.StreamWriter writer)
        {
            try
            {
                // A missing file is skipped without any error, so this method never creates a
                // file.
                if (IO.File.Exists(path))
                {
                    if (writer == null)
                    {
                        // false opens the file for overwrite, so it ends up holding the data
                        // followed by a newline.
                        using (var writer2 = new IO.StreamWriter(path, false))
                        {
                            await writer2.WriteLineAsync(data);
                        }

                        return;
                    }

                    // A supplied writer is neither flushed nor disposed here, so the caller must
                    // do both for the data to reach disk.
                    await writer.WriteLineAsync(data);
                }
            }
            catch (IO.IOException)
            {
                _logger.LogError("FileUtility:: WriteToFileAsync Error writing to file: {Path}", path);
                throw;
            }
        }
    }
}
