/*
 * Uploads one chunk of a file from a pool thread. It reads _length bytes at _offset, computes an
 * MD5 over them if no hash was given, and POSTs them with index, offset and hash added as query
 * parameters, making up to four attempts. Execute raises Starting, then either Completed or Error.
 * Progress goes out through UpdateProgress: a positive count for each body slice written, and
 * minus the whole chunk length after each failed attempt, so the listener's running total rolls
 * back. Before its last slice, a part with index above 0 waits until no part with a lower index is
 * still active.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Extensions.Security.Hashing;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using StorageCenter.Libraries;
using static StorageCenter.Libraries.Encryption;
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model
{
    /// <summary>
    /// One queued work item; ThreadedFileUploader creates one per chunk and owns the shared pool
    /// state this part reads.
    /// </summary>
    internal class FilePartUploader : IThreadQueueItem, IDisposable
    {
        private readonly ThreadedFileUploader _uploader;

        private readonly string _filePath;

        private readonly int _index;

        private readonly long _offset;

        private readonly int _length;

        /// <summary>
        /// Empty when ThreadedFileUploader creates the part; filled lazily from the chunk bytes in
        /// ReadAndPostChunk.
        /// </summary>
        private string _hash;

        /// <summary>
        /// Set only after a successful attempt, to the number of bytes actually read.
        /// </summary>
        private long _bytesUploaded;

        private string _uploadUrl;

        /// <summary>
        /// Per-request HttpWebRequest timeout in milliseconds.
        /// </summary>
        private readonly int _httpTimeoutMs;

        public int Index => _index;

        public string Hash => _hash;

        public long BytesUpload => _bytesUploaded;

        public event EventHandler? Starting;

        public event EventHandler? UpdateProgress;

        public event EventHandler? Completed;

        public event EventHandler? Error;

        public FilePartUploader(ThreadedFileUploader uploader, string filePath, int index, long offset, int length, string hash, int httpTimeoutMs, string uploadUrl)
        {
            _uploader = uploader;
            _filePath = filePath;
            _index = index;
            _offset = offset;
            _length = length;
            _hash = hash;
            _httpTimeoutMs = httpTimeoutMs;
            _uploadUrl = uploadUrl;
        }

        /// <summary>
        /// Exceptions from reading or sending are caught here and turned into the Error event. The
        /// ThreadInvoker therefore sees a normal return and counts the item as processed.
        /// </summary>
        public void Execute()
        {
            OnStarting();
            try
            {
                ReadAndPostChunk();
            }
            catch (Exception ex)
            {
                OnError(ex.Message);
                return;
            }
            OnCompleted();
        }

        private void ReadAndPostChunk()
        {
            // The whole chunk is held in memory for all retry attempts.
            byte[] bytes = GetBytes();
            if (string.IsNullOrEmpty(_hash))
            {
                // The hash covers the bytes actually read, which may be fewer than _length for the
                // last chunk.
                _hash = Wrapper.CreateMD5Object().GetString(bytes);
            }
            // Four attempts in total; the loop stops at the first attempt that returns "true".
            int num = 4;
            string text;
            // text starts empty so the first attempt always runs.
            for (text = ""; num > 0 && text != "true"; num--)
            {
                try
                {
                    // Any exception from Send is swallowed, so a timeout or HTTP error counts as a
                    // failed attempt and text keeps its previous value.
                    text = Send(BuildUrl(), "application/octet-stream", bytes);
                }
                catch
                {
                }

                if (text != "true")
                {
                    // Subtracts the full chunk length after a failed attempt, however many slices
                    // were reported before it failed.
                    OnUpdateProgress(-bytes.Length);
                }
            }

            if (text != "true")
            {
                // Reached only when no attempt returned "true"; Execute catches this and raises
                // Error.
                throw new ApplicationException($"Chunk {_index} failed after 3 retries");
            }

            // Can be smaller than _length. For example, a 20 MiB file in 8 MiB parts gives a third
            // chunk of 4 MiB.
            _bytesUploaded = bytes.Length;
            Array.Resize(ref bytes, 0);
        }

        private byte[] GetBytes()
        {
            byte[] array = new byte[_length];
            using (FileStream fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fileStream.Seek(_offset, SeekOrigin.Begin);
                // One Read may return fewer bytes than requested, typically near the end of the
                // file. The array is trimmed to the count read, so the last chunk carries only the
                // remaining bytes.
                int num =fileStream.Read(array, 0, array.Length);
                Array.Resize(ref array, num);
            }
            return array;
        }

        private string BuildUrl()
        {
            // _uploadUrl must already carry a query string, because these parameters are appended
            // with '&'.
            return $"{_uploadUrl}&index={_index}&byteOffset={_offset}&hash={_hash}";
        }

        private string Send(string url, string contenttype, byte[] postBytes)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = _httpTimeoutMs;
            req.Method = "POST";
            req.ContentType = contenttype;
            req.ContentLength = (long)postBytes.Length;
            // Authenticates as the process's default network credentials.
            req.Credentials = CredentialCache.DefaultCredentials;
            if (Libraries.StorageCenter.OnPremise.IsProxyConfigured())
            {
                req.Proxy = Libraries.StorageCenter.OnPremise.GetProxyObject();
            }
            string result;
            using (Stream stream = req.GetRequestStream())
            {
                // The body is written in 49,152-byte slices so that progress is reported per
                // slice.
                int num = 49152;
                int num2 = postBytes.Length;
                int offset = 0;
                // Example with 100,000 bytes: the slices are 49,152, 49,152 and 1,696. The
                // do-while writes at least once, even for an empty array.
                do
                {
                    if (num > num2)
                    {
                        num = num2;
                    }
                    stream.Write(postBytes, offset, num);
                    num2 -= num;
                    offset += num;
                    OnUpdateProgress(num);
                    // True once the remaining bytes fit in one slice, so the final slice waits on
                    // lower-index parts. In the example, the wait happens after the second slice
                    // (1,696 left) and again after the last one.
                    if (num2 <= num)
                    {
                        WaitToFinish();
                    }
                }
                while (num2 > 0);

                // The request body must be closed before GetResponse sends the request.
                stream.Close();
            }
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)req.GetResponse())
            {
                result = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                httpWebResponse.Close();
            }
            try
            {
                // The JSON response's Error flag is reduced to "true" or "false", which is what
                // the retry loop compares.
                MeldaRixApiResponse<object> meldaRixApiResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(result);
                if (meldaRixApiResponse.Error)
                {
                    _uploader.Logger.LogError("Failed to send data. Response returned error");
                    result = "false";
                }
                else
                {
                    result = "true";
                }
            }
            catch (Exception ex)
            {
                // A body that cannot be parsed counts as a failed attempt.
                _uploader.Logger.LogError(ex, "Failed to send data. Error parsing json response");
                result = "false";
            }
            return result;
        }

        /// <summary>
        /// Part 0 never waits. Others poll every 100 ms with no timeout for as long as a
        /// lower-index part is active.
        /// </summary>
        private void WaitToFinish()
        {
            if (_index <= 0)
            {
                return;
            }
            while (!CanThreadFinish())
            {
                Thread.Sleep(100);
            }
        }

        private bool CanThreadFinish()
        {
            // GetActiveThreadQueueItems returns the pool's own list object, not a copy. The cast
            // assumes every active item is a FilePartUploader.
            foreach (IThreadQueueItem iThreadQueueItem in _uploader.GetActiveThreadQueueItems())
            {
                // This part is in the list too, but its own index is never lower, so it does not
                // block itself.
                if (((FilePartUploader)iThreadQueueItem).Index < _index)
                {
                    return false;
                }
            }
            return true;
        }

        private void OnStarting()
        {
            // Each raiser copies the delegate to a local first, so a concurrent unsubscribe cannot
            // null it between the check and the call.
            EventHandler? eventHandler = Starting;
            if (eventHandler == null)
            {
                return;
            }
            eventHandler(this, new EventArgs());
        }

        private void OnUpdateProgress(int bytesUploaded)
        {
            EventHandler? eventHandler = UpdateProgress;
            if (eventHandler == null)
            {
                return;
            }
            // Sends a signed delta: positive per slice written, negative for a failed attempt.
            eventHandler(this, new FileUploadProgressArgs
            {
                BytesUploaded = bytesUploaded
            });
        }

        private void OnCompleted()
        {
            EventHandler? eventHandler = Completed;
            if (eventHandler == null)
            {
                return;
            }
            eventHandler(this, new EventArgs());
        }

        private void OnError(string errorMessage)
        {
            EventHandler? eventHandler = Error;
            if (eventHandler == null)
            {
                return;
            }
            eventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Empty. The invoker calls it after every item, and both file streams are already closed
        /// by their using blocks.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
