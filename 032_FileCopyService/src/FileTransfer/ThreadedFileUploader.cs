using System;
using System.IO;
using System.Net;
using FileCopyService.FileTransfer.Model;
using FileCopyService.Threading;
using FileCopyService.Threading.Model;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using StorageCenter.EncryptionLibrary;
using StorageCenter.EncryptionLibrary.Extensions;
using StorageCenter.Libraries;

namespace FileCopyService.FileTransfer
{
    /// <summary>
    /// Raised when the hash of the local file up to the resume offset differs from the hash that
    /// was given.
    /// </summary>
    class ResumeHashMismatch : FileTransferException
    {
        public ResumeHashMismatch()
            : base("Invalid hash configuring upload resume. Restart using skipResumeCheck=1")
        {
        }
    }

    /// <summary>
    /// Splits a file into parts, uploads them in parallel, and then calls the finish URL with the
    /// MD5 of the whole file.
    /// </summary>
    public class ThreadedFileUploader : MultiThreader<string>, IMultiThreader<string>, IMultiThreaderBase
    {
        private readonly ThreadStartPauseOption _pauseOption;

        private int _httpTimeoutMs = 600000; // 60 seconds * 10 * 1000 ms

        private int _partSize = 8388608; //8 MB

        private string _fileHash = "";

        private int _numberOfThreads = 4;

        private long _bytesUploaded;
        private long _fileSize;
        private string _uploadURL;
        private string _finishURL;
        private string _filePath;

        // set to true to initiate a resumable upload
        private bool _resumableUpload;

        // offset where to start a resumable upload
        private long _fileOffset;

        // index where to resume file part upload
        // i.e. 0 means begin file part uploads at beginning, 1 will start file part uploads after first file part, 2 will start uploads after 2nd fileparts, etc
        private int _fileIndex;

        private StatusHandler _statusHandler;

        /// <summary>
        /// Holds the queue item passed to Execute for this uploader instance.
        /// </summary>
        private SFQItem sfqitem;

        /// <summary>
        /// Constructor for Uploading file in chunks
        /// </summary>
        /// <param name="uploadUrl"></param>
        /// <param name="finishUrl"></param>
        /// <param name="filePath"></param>
        /// <param name="pauseOption"></param>
        /// <param name="uploadResumable"></param>
        /// <param name="fileOffset"></param>
        /// <param name="fileHash"></param>
        /// <param name="fileIndex"></param>
        /// <param name="statusHandler"></param>
        public ThreadedFileUploader(string uploadUrl, string finishUrl, string filePath,
            ThreadStartPauseOption pauseOption,
            bool uploadResumable,
            long fileOffset,
            string fileHash,
            int fileIndex,
            StatusHandler statusHandler = null) : base(new MultiThreaderConfig { NumberOfThreads = 4 })
        {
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

            // DefaultConnectionLimit is process-wide, so each new uploader changes the limit for
            // all HTTP traffic in the process.
            ServicePointManager.DefaultConnectionLimit = _numberOfThreads;
            // Turning off Expect: 100-continue saves a round trip for each part POST.
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Constructor for file upload without resume
        /// </summary>
        /// <param name="uploadUrl"></param>
        /// <param name="finishUrl"></param>
        /// <param name="filePath"></param>
        /// <param name="pauseOption"></param>
        /// <param name="statusHandler"></param>
        public ThreadedFileUploader(string uploadUrl, string finishUrl, string filePath,
            ThreadStartPauseOption pauseOption,
            StatusHandler statusHandler) : base(new MultiThreaderConfig { NumberOfThreads = 4 })
        {
            _uploadURL = uploadUrl;
            _finishURL = finishUrl;
            _filePath = filePath;
            _pauseOption = pauseOption;
            _statusHandler = statusHandler;

            ServicePointManager.DefaultConnectionLimit = _numberOfThreads;
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// ThreadedFileUploader
        /// </summary>
        /// <param name="uploadUrl">Part upload URL</param>
        /// <param name="finishUrl">Upload finalize URL</param>
        /// <param name="filePath">Ful local path of file</param>
        /// <param name="pauseOption">How long to pause between each part file upload</param>
        /// <param name="resumableUpload">true to engage resume file upload</param>
        /// <param name="fileOffset">If using resume upload, this is the last pointer offset from the batch file in which to start with</param>
        /// <param name="fileHash">Precalculated hash for given file offset</param>
        /// <param name="fileIndex">Value of index file</param>
        /// <param name="partSize">Raw file part size to cut from source the file</param>
        /// <param name="numberOfThreads">Number of Threads in Pool</param>
        /// <param name="httpTimeoutMs">Time to wait until server returns while uploading file part</param>
        /// <param name="statusHandler"></param>
        public ThreadedFileUploader(string uploadUrl, string finishUrl, string filePath,
            ThreadStartPauseOption pauseOption, bool resumableUpload = false, long fileOffset = 0, string fileHash = "", int fileIndex = 0, int partSize = 8388608/*8MB*/,
            int numberOfThreads = 4, int httpTimeoutMs = 600000, StatusHandler statusHandler = null)
            : base(new MultiThreaderConfig { NumberOfThreads = numberOfThreads })
        {
            _uploadURL = uploadUrl;
            _finishURL = finishUrl;
            _filePath = filePath;
            _pauseOption = pauseOption;

            _resumableUpload = resumableUpload;
            _fileOffset = fileOffset;
            _fileHash = fileHash;
            _fileIndex = fileIndex;

            _numberOfThreads = numberOfThreads;
            _httpTimeoutMs = httpTimeoutMs;
            _partSize = partSize;
            _statusHandler = statusHandler;

            ServicePointManager.DefaultConnectionLimit = numberOfThreads;
            ServicePointManager.Expect100Continue = false;
        }

        public string Execute(SFQItem sfq)
        {
            return Execute(false, sfq);
        }

        public string Execute(bool returnItemID, SFQItem sfq)
        {
            // Throws if the file is missing. The length is read once, so the file must not change
            // during the upload.
            var fileInfo = new FileInfo(_filePath);
            _fileSize = fileInfo.Length;

            sfqitem = sfq;

            long pointer = 0;
            int index = 0;

            // if this is a resumable upload, we need to calculate the hash offset against local file
            if (_resumableUpload)
            {
                // check for resume hash mismatch
                var resumeHash = CalculateHash(_fileOffset);
                // The comparison is case-sensitive, so the given hash has to use the same hex
                // casing as Utils.BytesToHex.
                if (resumeHash != _fileHash)
                {
                    // throw exception on hash mismatch
                    throw new ResumeHashMismatch();
                }

                // keep track of the next index by incrementing _fileIndex
                _fileIndex = _fileIndex + 1;
                pointer = _fileOffset;
                index = _fileIndex;

                // Send event to move progress bar - resume will pass parameters on how much bytes to directly set progress at.
                OnUpdateProgressEvent(this, new FileUploadProgressArgs { BytesUploaded = _fileOffset });
            }

            int partSize = _partSize;

            // Parts start from the resume offset on resume, else from 0. Example: 20 MB in 8 MB parts
            // gives ceil(2.5) = 3 parts.
            long countOfPartsTobeUploaded = (int)Math.Ceiling(((double)(_fileSize - pointer) / partSize));

            // Special Case: 0 length file passed - set the count of parts to be uploaded to 0 instead of 1
            if (_fileSize == 0)
            {
                countOfPartsTobeUploaded = 0;
            }
            // Files that need fewer parts than there are threads are split evenly across all
            // threads. Example: 12 MB with 4 threads gives 4 parts of 3 MB each.
            if (countOfPartsTobeUploaded > 1 && countOfPartsTobeUploaded < _numberOfThreads)
            {
                countOfPartsTobeUploaded = _numberOfThreads;
                partSize = (int)Math.Ceiling(((double)(_fileSize - pointer) / _numberOfThreads));
            }
            
            
            try
            {
                // Parts are cut at partSize steps, and the last part may be shorter because
                // GetBytes trims it to what was read.
                for (int i = 0; i <= (countOfPartsTobeUploaded - 1); i++)
                {
                    // Execute
                    IThreadQueueItem queueItem = new FilePartUploader(
                        this, 
                        _filePath, 
                        index, 
                        pointer,
                        partSize,
                        "",
                        _httpTimeoutMs,
                        _uploadURL);

                    queueItem.UpdateProgress += OnUpdateProgressEvent;
                    EnqueueThreadQueueItem(queueItem);
                    index++;

                    pointer = pointer + partSize;
                }

                // All parts must be enqueued before this call, since the pool sizes itself from
                // the queue length.
                StartInvokerPool(this, _pauseOption);

                // The whole-file MD5 is computed while the threads are uploading, which overlaps
                // disk hashing with network time.
                _fileHash = MD5BaseExtensions.GetStringFromFile(StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object(), fileInfo.FullName);

                WaitTillAllThreadsComplete();
            }
            catch (Exception exception)
            {
                // Any part failure or cancellation aborts the remaining workers before the
                // exception is rethrown. "throw exception" resets the stack trace.
                Shutdown();
                throw exception;
            }
            // When returnItemID is true, the finish call asks for JSON output.
            string finalURL = _finishURL + "&filehash=" + _fileHash + ((returnItemID == false) ? "" : "&fmt=json");

            var finishOut = SafeJsonConverter.Deserialize<MeldaRixApiResponse<System.Collections.Generic.List<MeldaRixApiV1File>>>(Get(finalURL));
            if (finishOut.Error)
            {
                throw new FileTransferException("Storage Center error: " + finishOut.ErrorMessage);
            }
            // Takes the first file in the response, so an empty list would throw here.
            return finishOut.Value[0].Id;
        }

        /// <summary>
        /// Calculate the MD5 hash for the file for the given count of bytes
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        private string CalculateHash(long count)
        {
            // Hashes the first count bytes of the file. A count of 0 still reads once and hashes
            // nothing.
            var md5Object = StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object();
            
            md5Object.Initialize();

            using (FileStream fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                do
                {
                    byte[] buffer = new Byte[65536];
                    // Shrinks the last buffer so no bytes beyond the offset are hashed. Example:
                    // count 70000 reads 65536 bytes and then 4464.
                    if (count < buffer.Length) {buffer = new byte[count];}

                    int read = fs.Read(buffer, 0, buffer.Length);
                    if (read > 0) {md5Object.HashCore(buffer, 0, read);} else {break;}
                    // A read that returns 0 before count reaches 0 ends the loop early.
                    count = count - read;
                } while (count > 0);
            }

            var md5Hash = md5Object.HashFinal();

            var hexHash = global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(md5Hash);

            return hexHash;
        }

        /// <summary>
        /// Runs on worker threads. Each report triggers a queue round trip made under COUNTER_LOCK,
        /// so progress updates are handled one at a time.
        /// </summary>
        private void OnUpdateProgressEvent(object sender, EventArgs args)
        {
            var eventArgs = (FileUploadProgressArgs)args;

            lock (COUNTER_LOCK)
            {
                // Negative values from failed part attempts are added here as well, so the running
                // total goes down again after a failed retry.
                _bytesUploaded += eventArgs.BytesUploaded;

                var result = QueueSvcHelpers.sendQSvcRequest("getQItem", CopyFileMain.AUTHID, sfqitem);

                var getResult = string.Empty;

                var retrievedItemQItem = QueueSvcHelpers.GetValuesFromJSON(result, "getQItem", null, out getResult) as SFQItem;

                string error = "Item " + sfqitem.QItemID + " not found";

                // A missing item means the job was cancelled. This exception travels up into the
                // part's Send, and so fails that attempt.
                if (getResult.Contains(error))
                {
                    // Throw an error
                    throw new FileTransferException("Storage Center error: " + "File operation cancelled");
                }
            
                try
                {
                    // Write progress to queue item.
                    if (retrievedItemQItem != null) // Sometime during the cancelling steps the queue item is null, an exception is being thrown here.
                    {
                        // Optimization - only update queue progress when new bytes are reported (current total > received from queue)
                        //  Result: Less network trips to DB in case of larger files - less chance of timeouts, less network load.
                        long previousBytes = long.Parse(retrievedItemQItem.GetFromItemBlob("uploadedsize"));
                        if (_bytesUploaded > previousBytes)
                        {
                            retrievedItemQItem.AddToItemBlob("uploadedsize", _bytesUploaded.ToString());
                            QueueSvcHelpers.sendQSvcRequest("updateQItem", CopyFileMain.AUTHID, retrievedItemQItem);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Why wrap this in a try/catch? It's to not blow up the process in case queue item fails to update due to connection issues or timeouts. Its used for progress bar only.
                    // Why swallow the exception here? Because we do not want the progress bar to kill threads because they cannot write to the queue and can no longer read cancelled status.
                    LogManager.WriteLog1(Trace.LogLevel.Debug, Trace.LogMessageType.Info, string.Format("CopyFile::Ignoring Exception since its only used for progress. Exception: \n{0} \n{1}", exception.Message, exception.StackTrace));
                }
            }
            // Called outside the lock, so the total it reports may already have moved on.
            if (_statusHandler != null)
            {
                _statusHandler(_bytesUploaded, _fileSize);
            }
        }

        private string Get(string url)
        {
            var request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = _httpTimeoutMs;

            if (OnPremise.IsProxyConfigured())
            {
                request.Proxy = OnPremise.GetProxyObject(true);
            }

            string output;
            using (var webResponse = (HttpWebResponse)request.GetResponse())
            {
                var dataStream = webResponse.GetResponseStream();
                // GetResponseStream normally returns a stream, so this check only guards against
                // an unexpected null.
                if (dataStream == null) throw new NullReferenceException("The call to GetResponseStream returned a null Stream!");
                var reader = new StreamReader(dataStream);
                output = reader.ReadToEnd();
                webResponse.Close();
            }
            return output;
        }
    }
}
