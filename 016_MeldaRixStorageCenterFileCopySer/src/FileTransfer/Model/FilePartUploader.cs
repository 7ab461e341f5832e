/*
 * Uploads one byte range of a file as a single queued work item. Execute reads the range, hashes
 * it if no hash was supplied, and POSTs it to the upload URL with its index, offset and hash,
 * making up to four attempts. Progress is raised for each written slice and taken back after a
 * failed attempt, so the owner's running total can go down as well as up. Before writing its last
 * slice, a part with a nonzero index waits until no lower-indexed part is still active in the
 * owning uploader, so lower-indexed parts end first.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using System;
using System.IO;
using System.Text;
using System.Threading;
using StorageCenter.Libraries;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;

internal class FilePartUploader : IThreadQueueItem, IDisposable
{
    /// <summary>
    /// Owning uploader; it supplies the logger and the list of active parts that CanThreadFinish
    /// polls.
    /// </summary>
    private readonly ThreadedFileUploader _uploader;

    private readonly string _filePath;
    private readonly int _index;
    private readonly long _offset;
    private readonly int _length;
    /// <summary>
    /// Null or empty means ReadAndPostChunk computes the hash from the part's bytes; the same hash
    /// then goes into every attempt's URL.
    /// </summary>
    private string _hash;

    private long _bytesUploaded;

    private string _uploadUrl;
    private readonly int _httpTimeoutMs;

    public int Index => _index;
    public string Hash => _hash;
    public long BytesUpload => _bytesUploaded; // _bytesUploaded is set on a completed upload

    public event EventHandler Starting;
    public event EventHandler UpdateProgress;
    public event EventHandler Completed;
    public event EventHandler Error;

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

    public void Execute()
    {
        // Exceptions from reading or sending are turned into the Error event, and Completed is
        // then skipped.
        OnStarting();
        try
        {
            ReadAndPostChunk();
        }
        catch (Exception ex)
        {
            OnError(FileCopyRequestPolicy.GetSafeError(ex));
            return;
        }
        OnCompleted();
    }

    private void ReadAndPostChunk()
    {
        var bytes = GetBytes();
        if (String.IsNullOrEmpty(_hash))
        {
            _hash = global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetString(bytes);
        }

        // Four attempts in total, and the loop stops as soon as Send returns "true"; the logged
        // attempt number runs 1 to 4 because 5 - retryAttempts is taken before the decrement.
        var retryAttempts = 4;
        var response = "";
        Exception lastException = null;
        for (; retryAttempts > 0 && response != "true"; retryAttempts--)
        {
            try
            {
                response = Send(BuildUrl(), "application/octet-stream", bytes);
            }
            catch (Exception ex)
            {
                lastException = ex;
                _uploader.Logger.LogWarning("Chunk {ChunkIndex} request attempt {Attempt} failed: {Error}",
                    _index, 5 - retryAttempts, FileCopyRequestPolicy.GetSafeError(ex));
            }
            // A failed attempt, whether it threw or got an error reply, withdraws the whole part
            // length, because Send reports each written slice as it goes.
            if (response != "true")
                OnUpdateProgress(-bytes.Length);
        }
        // After the last failed attempt, the text of the most recent thrown exception is appended
        // if any attempt threw.
        if (response != "true")
        {
            string exceptionText = lastException == null
                ? string.Empty
                : " " + FileCopyRequestPolicy.GetSafeError(lastException);
            throw new ApplicationException($"Chunk {_index} failed after 3 retries.{exceptionText}");
        }

        // Only a successful upload sets this, using the length actually read, which is shorter
        // than _length for a part that runs past the end of the file.
        _bytesUploaded = bytes.Length;
        Array.Resize(ref bytes, 0);
    }

    /// <summary>
    /// Opens the file for shared reading on each call, reads up to _length bytes from _offset, and
    /// trims the buffer to the count read. Example: a 20 MiB file in 8 MiB parts gives the third
    /// part offset 16 MiB and 4 MiB of data.
    /// </summary>
    private byte[] GetBytes()
    {
        var bytes = new byte[_length];
        using (var fsIn = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            fsIn.Seek(_offset, SeekOrigin.Begin);
            var readBytes = fsIn.Read(bytes, 0, bytes.Length);
            Array.Resize(ref bytes, readBytes);
        }

        return bytes;
    }

    /// <summary>
    /// Parameters are joined with '&amp;', so _uploadUrl must already contain a query string.
    /// </summary>
    private string BuildUrl()
    {
        return $"{_uploadUrl}&index={_index}&byteOffset={_offset}&hash={_hash}";
    }

    /// <summary>
    /// Returns "true" only when the reply body parses and its Error flag is false; an error flag or
    /// an unparseable body yields "false", which ReadAndPostChunk counts as a failed attempt.
    /// </summary>
    private string Send(string url, string contenttype, byte[] postBytes)
    {
        using (var response = FileCopyRequestPolicy.GetSuccessResponse(
            FileCopyRequestPolicy.ValidateTransferUri(url),
            request =>
            {
                request.Timeout = _httpTimeoutMs;
                request.Method = "POST";
                request.ContentType = contenttype;
                request.ContentLength = postBytes.Length;
            },
            postStream =>
            {
                var chunkSize = 49152; // ==> Page Size (4K) x 12
                var sizeOfFileToRead = postBytes.Length;
                var readOffset = 0;

                // Writes in slices so progress is reported per slice. Example: 100000 bytes go out
                // as 49152, 49152 and 1696, and WaitToFinish runs after the second and the third
                // write.
                do
                {
                    if (chunkSize > sizeOfFileToRead)
                    {
                        chunkSize = sizeOfFileToRead;
                    }
                    postStream.Write(postBytes, readOffset, chunkSize);
                    sizeOfFileToRead = (sizeOfFileToRead - chunkSize);
                    readOffset = (readOffset + chunkSize);
                    OnUpdateProgress(chunkSize);

                    // Once the remainder fits in one slice, the part holds back its final write
                    // until lower-indexed parts are done.
                    if ((sizeOfFileToRead <= chunkSize))
                    {
                        WaitToFinish();
                    }
                }
                while (sizeOfFileToRead > 0);
            }))
        {
            using (Stream responseStream = response.GetResponseStream())
            {
                using (StreamReader responseReader = new StreamReader(responseStream))
                {
                    string rData = responseReader.ReadToEnd();

                    try
                    {
                        MeldaRixApiResponse<object> rObject =
                            SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(rData);

                        if (rObject.Error)
                        {
                            _uploader.Logger.LogError("Failed to send data. Response returned error code {ErrorCode}.",
                                rObject.ErrorCode);
                            return "false";
                        }

                        return "true";

                    }
                    catch (Exception e)
                    {
                        _uploader.Logger.LogError("Failed to send data. Error parsing JSON response: {Error} {StackTrace}",
                            FileCopyRequestPolicy.GetSafeError(e), e.StackTrace);
                        return "false";
                    }
                }
            }
        }
    }
    /// <summary>
    /// Index 0 never waits; any other part polls every 100 ms until CanThreadFinish holds, with no
    /// time limit.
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

    /// <summary>
    /// True when no part in the owner's active list has a smaller index; a part is active from
    /// dequeue until it is marked complete.
    /// </summary>
    private bool CanThreadFinish()
    {
        foreach (FilePartUploader uploader in _uploader.GetActiveThreadQueueItems())
        {
            if (uploader.Index < _index)
            {
                return false;
            }
        }

        return true;
    }

    private void OnStarting()
    {
        Starting?.Invoke(this, new EventArgs());
    }

    /// <summary>
    /// The value is a delta; a negative one undoes bytes reported by a failed attempt.
    /// </summary>
    private void OnUpdateProgress(int bytesUploaded)
    {
        UpdateProgress?.Invoke(this, new FileUploadProgressArgs { BytesUploaded = bytesUploaded });
    }

    private void OnCompleted()
    {
        Completed?.Invoke(this, new EventArgs());
    }

    private void OnError(string errorMessage)
    {
        Error?.Invoke(this, new EventArgs());
    }

    public void Dispose()
    {
    }
}
