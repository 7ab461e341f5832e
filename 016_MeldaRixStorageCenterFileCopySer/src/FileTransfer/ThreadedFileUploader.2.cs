/*
 * Uploads a file in parts on a pool of worker threads, then calls a finish URL carrying the
 * whole-file MD5. Execute splits the remaining bytes into chunks and queues one FilePartUploader
 * per chunk. It then starts the pool, hashes the whole file while the workers send, waits for
 * them, and GETs the finish URL, returning the first file Id in the JSON reply. A resumed upload
 * first checks the MD5 of the already-sent prefix, then continues from the saved offset and index.
 * Each progress event adds to a shared total under COUNTER_LOCK, polls the queue service for
 * cancellation, raises the stored "uploadedsize" when the total has grown, and calls the status
 * handler.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Extensions.Security.Hashing;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using StorageCenter.EncryptionLibrary.Extensions;
using static StorageCenter.Libraries.Encryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using MeldaRixAPILibrary = MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer
{
    internal class FileTransferException : Exception
    {
        public FileTransferException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when the MD5 of the already-sent prefix differs from the hash saved for resuming.
    /// </summary>
    internal class ResumeHashMismatch : FileTransferException
    {
        public ResumeHashMismatch()
            : base("Invalid hash configuring upload resume. Restart using skipResumeCheck=1")
        {
        }
    }

    public class ThreadedFileUploader : MultiThreader<string>, IMultiThreader<string>, IMultiThreaderBase
    {
        public ILogger Logger { get; }

        private readonly ThreadStartPauseOption? _pauseOption;

        /// <summary>
        /// Timeout handed to every part and used by Get.
        /// </summary>
        private int _httpTimeoutMs = 600000;

        private long _bytesUploaded;

        private long _fileSize;

        /// <summary>
        /// Default part size: 8,388,608 bytes, which is 8 MiB.
        /// </summary>
        private int _partSize = 8388608;

        private string _uploadURL;

        private string _finishURL;

        private string _filePath;

        /// <summary>
        /// On resume, holds the saved prefix hash. After the parts are queued, it is replaced by
        /// the whole-file MD5 sent to the finish URL.
        /// </summary>
        private string _fileHash = "";

        private bool _resumableUpload;

        private long _fileOffset;

        private int _fileIndex;

        /// <summary>
        /// Sets the connection limit and the minimum part count; the base pool size is fixed
        /// separately at 4 in the constructor.
        /// </summary>
        private int _numberOfThreads = 4;

        private StatusHandler? _statusHandler;

        /// <summary>
        /// Queue item of this uploader; set by each Execute call.
        /// </summary>
        private MeldaRixAPILibrary.QueueSvcHelpers.SFQItem sfqitem;

        /// <summary>
        /// Resume offset, hash and index are copied only when uploadResumable is true; otherwise
        /// they stay 0, "" and 0.
        /// </summary>
        public ThreadedFileUploader(
                                    ILogger logger,
                                    string uploadUrl,
                                    string finishUrl,
                                    string filePath,
                                    ThreadStartPauseOption? pauseOption,
                                    bool uploadResumable,
                                    long fileOffset,
                                    string fileHash,
                                    int fileIndex,
                                    StatusHandler? statusHandler = null)
            : base(new MultiThreaderConfig
            {
                NumberOfThreads = 4
            })
        {
            Logger = logger;
            _uploadURL = uploadUrl;
            _finishURL = finishUrl;
            _filePath = filePath;
            _pauseOption = pauseOption;
            _resumableUpload = uploadResumable;
            if (_resumableUpload)
            {
                _fileOffset = fileOffset;
                _fileHash = fileHash;
                _fileIndex = fileIndex;
            }
            _statusHandler = statusHandler;
            // A process-wide setting that allows four concurrent connections per endpoint,
            // matching the thread count.
            ServicePointManager.DefaultConnectionLimit = _numberOfThreads;
            // Also process-wide: POST bodies are sent without waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
        }

        public string Execute(MeldaRixAPILibrary.QueueSvcHelpers.SFQItem sfq)
        {
            return Execute(false, sfq);
        }

        /// <summary>
        /// The item passed here is stored in sfqitem before any progress event can read it.
        /// </summary>
        public string Execute(bool returnItemID, MeldaRixAPILibrary.QueueSvcHelpers.SFQItem sfq)
        {
            FileInfo fi = new FileInfo(_filePath);
            _fileSize = fi.Length;
            sfqitem = sfq;
            long bytesRead = 0L;
            int index = 0;
            if (_resumableUpload)
            {
                // The first _fileOffset bytes must hash to the saved value; otherwise resuming is
                // refused.
                if (CalculateHash(_fileOffset) != _fileHash)
                {
                    throw new ResumeHashMismatch();
                }

                // Numbering continues one past the saved index.
                _fileIndex++;
                bytesRead = _fileOffset;
                index = _fileIndex;
                // Counts the prefix as already uploaded. This call runs on the caller's thread, so
                // a cancellation found here throws straight out of Execute.
                OnUpdateProgressEvent(this,
                    new FileUploadProgressArgs
                    {
                        BytesUploaded = _fileOffset
                    });
            }
            int partSize = _partSize;
            // Example without resume: a 20 MiB file in 8 MiB parts gives ceil(2.5) = 3 chunks.
            long chunkCount = (int)Math.Ceiling((double)(_fileSize - bytesRead) / (double)partSize);
            // An empty file queues no parts; the pool starts with zero threads and the finish URL
            // is still called.
            if (_fileSize == 0L)
            {
                chunkCount = 0;
            }
            // Two or three chunks are spread over four equal parts instead; a 20 MiB file becomes
            // 4 parts of 5 MiB. A file of 8 MiB or less stays a single part.
            if (chunkCount > 1L && chunkCount < _numberOfThreads)
            {
                chunkCount = _numberOfThreads;
                partSize = (int)Math.Ceiling((double)(_fileSize - bytesRead) / (double)_numberOfThreads);
            }
            string finishUrl;
            MeldaRixApiResponse<List<MeldaRixApiV1File>> response;
            try
            {
                // Each part gets the next index and an offset that advances by partSize. The last
                // part's length may reach past the end of the file, and GetBytes trims it.
                for (int i = 0; i <= chunkCount - 1; i++)
                {
                    IThreadQueueItem eventItem = new FilePartUploader(this, _filePath, index, bytesRead, partSize, "", _httpTimeoutMs, _uploadURL);
                    eventItem.UpdateProgress += new EventHandler(OnUpdateProgressEvent);
                    EnqueueThreadQueueItem(eventItem);
                    index++;
                    bytesRead += partSize;
                }
                // Parts are queued first because StartInvokerPool sizes the pool by the queue
                // count.
                StartInvokerPool(this, _pauseOption);
                // The whole-file MD5 is computed on this thread while the workers upload.
                _fileHash = Wrapper.CreateMD5Object().GetStringFromFile(fi.FullName);
                // Rethrows the first exception a worker stored; the catch then shuts the pool
                // down.
                WaitTillAllThreadsComplete();
            }
            catch (Exception e)
            {
                // Drops the parts not yet started and joins the live threads before rethrowing.
                Shutdown();
                throw e;
            }
            finishUrl = _finishURL + "&filehash=" + _fileHash + (returnItemID ? "&fmt=json" : "");

            // GetResponse throws a WebException on an HTTP error status, so only a completed reply
            // is parsed here.
            response = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1File>>>(Get(finishUrl));
            if (response.Error)
            {
                throw new FileTransferException("Storage Center error: " + response.ErrorMessage);
            }
            // The reply's list must hold at least one file.
            return response.Value[0].Id;
        }

        /// <summary>
        /// Computes the MD5 of the first count bytes, reading 64 KiB blocks and shrinking the last
        /// buffer to what remains. For example, 150,000 bytes are read as 65,536, 65,536 and
        /// 18,928. It stops early at end of file.
        /// </summary>
        private string CalculateHash(long count)
        {
            MD5Base md = Wrapper.CreateMD5Object();
            md.Initialize();
            using (FileStream fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                do
                {
                    byte[] buffer = new byte[64 * 1024];
                    if (count < buffer.Length)
                    {
                        buffer = new byte[count];
                    }
                    int num = fileStream.Read(buffer, 0, buffer.Length);
                    if (num > 0)
                    {
                        md.HashCore(buffer, 0, num);
                    }
                    else
                    {
                        break;
                    }
                    count -= num;
                } while (count > 0);
            }
            // Compared to _fileHash as an exact string.
            return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md.HashFinal());
        }

        /// <summary>
        /// Runs on worker threads and on the Execute caller; the lock serializes the total and the
        /// queue service calls.
        /// </summary>
        private void OnUpdateProgressEvent(object sender, EventArgs args)
        {
            FileUploadProgressArgs progressArgs = (FileUploadProgressArgs)args;
            lock (COUNTER_LOCK)
            {
                // The delta may be negative after a failed attempt.
                _bytesUploaded += progressArgs.BytesUploaded;

                // Check if transfer has been cancelled
                string qd_status = MeldaRixAPILibrary.QueueSvcHelpers.sendQSvcRequest(
                    "getQItem",
                    "QUEUE-SERVICE-KEY-PLACEHOLDER",
                    sfqitem, null);
                string errorMessage = string.Empty;
                MeldaRixAPILibrary.QueueSvcHelpers.SFQItem webClientQueueItem = MeldaRixAPILibrary.QueueSvcHelpers.GetValuesFromJSON(qd_status, "getQItem", null, out errorMessage) as MeldaRixAPILibrary.QueueSvcHelpers.SFQItem;
                string itemNotFound = $"Item {sfqitem.QItemID} not found";
                // Removing the queue item is how a transfer is cancelled. The throw happens inside
                // FilePartUploader.Send, whose retry loop and Execute catch it, so it ends that
                // part through its Error event.
                if (errorMessage.Contains(itemNotFound))
                {
                    throw new FileTransferException("Storage Center error: File operation cancelled");
                }
                try
                {
                    if (webClientQueueItem != null)
                    {
                        // long.Parse throws if the entry is missing or not a number; the catch
                        // below logs this and keeps the local total.
                        long uploadedsize = long.Parse(webClientQueueItem.GetFromItemBlob("uploadedsize"));
                        // Only raises the stored value, so rollbacks from failed attempts never
                        // lower it.
                        if (_bytesUploaded > uploadedsize)
                        {
                            webClientQueueItem.AddToItemBlob("uploadedsize", _bytesUploaded.ToString());
                            MeldaRixAPILibrary.QueueSvcHelpers.sendQSvcRequest(
                                "updateQItem",
                                "QUEUE-SERVICE-KEY-PLACEHOLDER",
                                webClientQueueItem, null);
                        }
                    }
                } catch (Exception ex) 
                {
                    Logger.LogError(ex, "Ignoring Exception since its only used for progress.");
                }
            }

            // Called outside the lock; the total passed in can go down after a failed attempt.
            if (_statusHandler != null)
            {
                _statusHandler(_bytesUploaded, _fileSize);
            }
        }

        /// <summary>
        /// Plain GET using default credentials and the on-premise proxy when one is configured;
        /// returns the body as text.
        /// </summary>
        private string Get(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Credentials = CredentialCache.DefaultCredentials;
            req.Timeout = _httpTimeoutMs;
            if (MeldaRixAPILibrary.OnPremise.IsProxyConfigured())
            {
                req.Proxy = MeldaRixAPILibrary.OnPremise.GetProxyObject();
            }
            string parameters;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                Stream? stream = resp.GetResponseStream();
                if (stream == null) 
                {
                    throw new NullReferenceException("The call to GetResponseStream returned a null Stream!");
                }
                parameters = new StreamReader(stream).ReadToEnd();
                resp.Close();
            }
            return parameters;
        }
    }
}
