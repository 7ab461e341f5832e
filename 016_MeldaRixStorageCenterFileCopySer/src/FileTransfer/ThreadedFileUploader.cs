/*
 * Uploads one file in parallel parts, then calls a finish URL with the whole-file hash and returns
 * the file ID from the reply. Execute splits the remaining bytes into FilePartUploader items,
 * queues them on the base MultiThreader, starts the worker threads, hashes the whole file while
 * they run and waits for every part before the finish request. A resumable upload first checks the
 * hash of the prefix already sent and continues from the stored offset and index. Each progress
 * delta from the parts passes through OnUpdateProgressEvent, which keeps a running total under
 * COUNTER_LOCK, writes it to the queue item and calls the status handler.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using MeldaRix.Libraries.Common.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using StorageCenter.Libraries;
using MeldaRix.Libraries.Common;
using StorageCenter.EncryptionLibrary.Extensions;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using StorageCenter.EncryptionLibrary;
using MeldaRix.Extensions.Security.Hashing;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer;

/// <summary>
/// Thrown for a finish reply that reports an error and when the queue item disappears during
/// progress reporting.
/// </summary>
[Serializable]
internal class FileTransferException : Exception
{
    public FileTransferException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown by Execute when the hash of the first resume-offset bytes differs from the stored hash.
/// </summary>
[Serializable]
internal class ResumeHashMismatch : FileTransferException
{
    public ResumeHashMismatch()
        : base("Invalid hash configuring upload resume. Restart using skipResumeCheck=1")
    {
    }
}
/// <summary>
/// Multi-threaded file uploader.
/// </summary>
public class ThreadedFileUploader : MultiThreader<string>, IMultiThreader<string>, IMultiThreaderBase
{
    /// <summary>
    /// Passed with every queue-service call made by the progress handler.
    /// </summary>
    private const string SvcUniqueToken = "YOUR_SERVICE_TOKEN";

    /// <summary>Logger for diagnostic output.</summary>
    public ILogger Logger { get; }

    private readonly ThreadStartPauseOption _pauseOption;
    /// <summary>
    /// Milliseconds; used as the timeout of every part POST and of the finish GET.
    /// </summary>
    private int _httpTimeoutMs = 600000;
    /// <summary>
    /// Default part size, 8 MiB (8 × 1024 × 1024 bytes); Execute can shrink it so that each thread
    /// gets a part.
    /// </summary>
    private int _partSize = 8388608;
    /// <summary>
    /// Running total of progress deltas, including negative ones from failed attempts; changed only
    /// under COUNTER_LOCK.
    /// </summary>
    private long _bytesUploaded;
    private long _fileSize;
    private string _uploadURL;
    private string _finishURL;
    private string _filePath;
    private string _fileHash = "";
    private bool _resumableUpload;
    private long _fileOffset;
    private int _fileIndex;
    /// <summary>
    /// Used to spread small files over threads and to set the connection limit; the pool size
    /// itself comes from the base config passed in the constructor.
    /// </summary>
    private int _numberOfThreads = 4;
    private StatusHandler _statusHandler = null;

    /// <summary>
    /// Each uploader keeps its own queue item. The latest Execute call on this instance decides
    /// which queue item the progress handler reads and updates.
    /// </summary>
    private SFQItem sfqitem;
    /// <summary>
    /// Initializes the ThreadedFileUploader.
    /// </summary>
    /// <param name="logger">Logger for diagnostics. May be null.</param>
    /// <param name="uploadUrl">The post URL for the file.</param>
    /// <param name="finishUrl">The URL to call on completion.</param>
    /// <param name="filePath">Path of the file.</param>
    /// <param name="pauseOption">Pause options between thread starts.</param>
    /// <param name="uploadResumable">True if the transfer can be resumed.</param>
    /// <param name="fileOffset">File resume point if > 0.</param>
    /// <param name="fileHash">File hash for resume check.</param>
    /// <param name="fileIndex">File index for resume POST.</param>
    /// <param name="statusHandler">Status callback.</param>
    public ThreadedFileUploader(ILogger logger, string uploadUrl, string finishUrl, string filePath, ThreadStartPauseOption pauseOption, bool uploadResumable, long fileOffset, string fileHash, int fileIndex, StatusHandler statusHandler = null) :
        base(new MultiThreaderConfig { NumberOfThreads = 4 })
    {
        Logger = logger;
        _uploadURL = uploadUrl;
        _finishURL = finishUrl;
        _filePath = filePath;
        _pauseOption = pauseOption;

        _resumableUpload = uploadResumable;
        // Resume values are ignored unless uploadResumable is true, leaving offset and index at 0
        // and the hash empty.
        if (_resumableUpload)
        {
            _fileOffset = fileOffset;
            _fileHash = fileHash;
            _fileIndex = fileIndex;
        }
        _statusHandler = statusHandler;
        // These ServicePointManager settings are static and apply process-wide, not only to this
        // uploader; with Expect100Continue off, each POST sends its body without waiting for a
        // 100-continue reply.
        System.Net.ServicePointManager.DefaultConnectionLimit = _numberOfThreads;
        System.Net.ServicePointManager.Expect100Continue = false;
    }
    /// <summary>
    /// Executes the file upload.
    /// </summary>
    /// <param name="sfq">Storage Center Queue Item.</param>
    /// <returns>File ID on completion.</returns>
    public string Execute(SFQItem sfq)
    {
        return Execute(false, sfq);
    }
    /// <summary>
    /// Executes the file upload.
    /// </summary>
    /// <param name="returnItemID">True to request the JSON finish format.</param>
    /// <param name="sfq">Storage Center Queue Item.</param>
    /// <returns>File ID on completion.</returns>
    public string Execute(bool returnItemID, SFQItem sfq)
    {
        // Validate that the file-transfer URIs target an expected backend host.
        FileCopyRequestPolicy.ValidateTransferUri(_uploadURL);
        FileCopyRequestPolicy.ValidateTransferUri(_finishURL);
        // The size is read once here, and part counts and progress totals are based on it.
        var fi = new FileInfo(_filePath);
        _fileSize = fi.Length;
        sfqitem = sfq;

        long offset = 0;
        int index = 0;

        if (_resumableUpload)
        {
            // Hashes exactly the first _fileOffset bytes, so the stored hash must cover the same
            // prefix.
            if (CalculateHash(_fileOffset) != _fileHash)
            {
                throw new ResumeHashMismatch();
            }

            // New parts are numbered from the stored index plus one, and the bytes already sent
            // are reported as progress before any part starts.
            _fileIndex++;
            offset = _fileOffset;
            index = _fileIndex;
            OnUpdateProgressEvent(this, new FileUploadProgressArgs { BytesUploaded = _fileOffset });
        }

        var length = _partSize;
        // Example: a 20 MiB file with no resume and 8 MiB parts gives ceil(20 / 8) = 3 parts;
        // since 3 is below four threads, it becomes 4 parts of ceil(20 MiB / 4) = 5 MiB. A file of
        // up to 8 MiB stays one part, and an empty file queues none and goes straight to the
        // finish call.
        long numParts = (int)Math.Ceiling((double)(_fileSize - offset) / length);
        if (_fileSize == 0)
        {
            numParts = 0;
        }

        if (numParts > 1 && numParts < _numberOfThreads)
        {
            numParts = _numberOfThreads;
            length = (int)Math.Ceiling((double)(_fileSize - offset) / _numberOfThreads);
        }
        string resultResponse;
        MeldaRixApiResponse<List<MeldaRixApiV1File>> finishResponse;
        try
        {
            // Offsets advance by the full part length, so the last part may ask for more than
            // remains, and GetBytes trims it.
            for (int i = 0; i <= numParts - 1; i++)
            {
                IThreadQueueItem threadItem = new FilePartUploader(this, _filePath, index, offset, length, "", _httpTimeoutMs, _uploadURL); // hash = "" - dynamically generate the hash
                threadItem.UpdateProgress += new EventHandler(OnUpdateProgressEvent);
                EnqueueThreadQueueItem(threadItem);
                index++;
                offset += length;
            }

            // Workers start uploading here; the whole-file hash is then computed on this thread
            // alongside them and is needed only for the finish URL.
            StartInvokerPool(this, _pauseOption);
            _fileHash = global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetStringFromFile(fi.FullName);
            // Rethrows the first exception a worker stored, which the catch below handles.
            WaitTillAllThreadsComplete();
        }
        catch (Exception)
        {
            // Drops still-queued parts and waits for running workers to end before the error
            // propagates.
            Shutdown();
            throw;
        }
        // The finish request carries the whole-file hash; returnItemID adds fmt=json.
        resultResponse = _finishURL + "&filehash=" + _fileHash + (returnItemID ? "&fmt=json" : "");
        finishResponse = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1File>>>(Get(resultResponse));
        if (finishResponse.Error)
        {
            throw new FileTransferException($"Storage Center finish response reported error code {finishResponse.ErrorCode}.");
        }
        else
        {
            // The ID comes from the first file in the reply's list.
            return finishResponse.Value[0].Id;
        }
    }
    /// <summary>
    /// Hashes the first count bytes of the file in 64 KiB reads, sizing the last buffer to what is
    /// left and stopping early at end of file. Example: count 150000 reads 65536, 65536 and 18928
    /// bytes; a count of 0 reads nothing and returns the hash of no data.
    /// </summary>
    private string CalculateHash(long count)
    {
        var md5 = global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object();
        md5.Initialize();
        using (FileStream fsIn = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            do
            {
                byte[] data = new byte[64 * 1024];
                if (count < data.Length)
                {
                    data = new byte[(int)count];
                }
                int readSize = fsIn.Read(data, 0, data.Length);

                if (readSize > 0)
                {
                    md5.HashCore(data, 0, readSize);
                }
                else
                {
                    break;
                }

                count -= readSize;
            } while (count > 0);
        }

        return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md5.HashFinal());
    }

    /// <summary>
    /// Runs on worker threads for each progress delta, and once on the Execute thread when
    /// resuming. Under COUNTER_LOCK it adds the delta, fetches the queue item and writes
    /// uploadedsize back only when the new total is larger, so this handler never lowers the stored
    /// value after failed attempts.
    /// </summary>
    private void OnUpdateProgressEvent(object? sender, EventArgs args)
    {
        var progressArgs = (FileUploadProgressArgs)args;
        lock (COUNTER_LOCK)
        {
            _bytesUploaded += progressArgs.BytesUploaded;
            string response;
            response = sendQSvcRequest("getQItem", SvcUniqueToken, sfqitem);
            string exception = string.Empty;
            SFQItem item = QueueSvcHelpers.GetValuesFromJSON(response, "getQItem", null, out exception) as SFQItem;
            // Abort if item is being deleted because the business unit was deleted while the file was uploading.
            string errorText = "Item " + sfqitem.QItemID + " not found";
            // The exception leaves the progress event and surfaces in whichever call raised it.
            if (exception.Contains(errorText))
            {
                throw new FileTransferException("Storage Center error: File operation cancelled");
            }
            try
            {
                if (item != null)
                {
                    // A missing or non-numeric uploadedsize lands in the catch below and only
                    // skips this update.
                    long dbSizeCopiedTo = long.Parse(item.GetFromItemBlob("uploadedsize"));
                    if (_bytesUploaded > dbSizeCopiedTo)
                    {
                        item.AddToItemBlob("uploadedsize", _bytesUploaded.ToString());
                        sendQSvcRequest("updateQItem", SvcUniqueToken, item);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Ignoring exception used for progress reporting: {Error} {StackTrace}", FileCopyRequestPolicy.GetSafeError(ex), ex.StackTrace);
            }
        }
        // Called outside the lock, once per delta, with the running total and the file size.
        _statusHandler?.Invoke(_bytesUploaded, _fileSize);
    }

    /// <summary>
    /// Sends a GET with the configured timeout and returns the reply body as text.
    /// </summary>
    private string Get(string url)
    {
        using (var response = FileCopyRequestPolicy.GetSuccessResponse(
            FileCopyRequestPolicy.ValidateTransferUri(url),
            request =>
            {
                request.Timeout = _httpTimeoutMs;
            },
            null))
        {
            using (Stream responseStream = response.GetResponseStream())
            {
                using (var readStream = new StreamReader(responseStream))
                {
                    if (responseStream == null)
                        throw new NullReferenceException("The call to GetResponseStream returned a null Stream!");

                    return readStream.ReadToEnd();
                }
            }
        }
    }
}
