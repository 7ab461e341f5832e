using System;
using System.IO;
using System.Net;
using FileCopyService.Threading.Model;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using StorageCenter.Libraries;

namespace FileCopyService.FileTransfer.Model
{
    /// <summary>
    /// Uploads one byte range of the file as a numbered part, with retries. Progress is reported
    /// through UpdateProgress.
    /// </summary>
    class FilePartUploader : IThreadQueueItem, IDisposable
    {
        private readonly ThreadedFileUploader _uploader;
        private readonly string _filePath;
        private readonly int _index;
        private readonly long _offset;
        private readonly int _length;
        private string _hash;
        private long _bytesUploaded;
        private string _uploadUrl;
        private readonly int _httpTimeoutMs;

        /// <summary>
        /// Index number of the file part being uploaded
        /// </summary>
        public int Index
        {
            get { return _index; }
        }

        /// <summary>
        /// MD5 hash of the file part being uploaded
        /// </summary>
        public String Hash
        {
            get { return _hash; }
        }

        /// <summary>
        /// Count, in bytes, of bytes uploaded
        /// </summary>
        public long BytesUpload
        {
            get { return _bytesUploaded; }
        }

        public event EventHandler Starting;
        public event EventHandler UpdateProgress;
        public event EventHandler Completed;
        public event EventHandler Error;

        /// <summary>
        /// Class constructor for FilePartUploader
        /// </summary>
        /// <param name="uploader"></param>
        /// <param name="filePath"></param>
        /// <param name="index"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="hash"></param>
        /// <param name="httpTimeoutMs">http response wait time in milliseconds</param>
        /// <param name="uploadUrl"></param>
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
            OnStarting();
            try
            {
                ReadAndPostChunk();
            }
            catch (Exception exception)
            {
                // Errors are turned into the Error event, so Execute never throws. The runner
                // always counts the part as complete, even when it failed.
                OnError(exception.Message);
                return;
            }
            OnCompleted();
        }

        private void ReadAndPostChunk()
        {
            // convert file stream to a byte buffer
            byte[] bb = GetBytes();

            // A precomputed hash is used when one is given. Otherwise the MD5 of the part's bytes
            // is computed once and reused on every retry.
            if(String.IsNullOrEmpty(_hash))
            {
                // calculate the hash of the file using MD5 algorithm
                _hash = EncryptionExtensions.GetString(StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object(), bb);
            }

            // using the queue send the chunk, until the chunk succeeds (or fails too many times)
            int retryCounter = 4;
            string finishedOutput = "";
            // Makes up to 4 attempts, even though the message below says 3 retries.
            while (retryCounter > 0 && finishedOutput != "true")
            {
                try
                {
                    finishedOutput = Send(BuildUrl(), "application/octet-stream", bb);
                }
                catch (Exception)
                {
                    // swallow
                }
                
                if(finishedOutput != "true")
                {
                    // post failed, so subtract the buffer size from the progress bar
                    OnUpdateProgress(-bb.Length);
                }
                retryCounter--;
            }
            
            if (finishedOutput != "true")
            {
                // chunk failed and can no longer be uploaded, force chunk failure
                throw new ApplicationException(string.Format("Chunk {0} failed after 3 retries", _index));
            }
            
            _bytesUploaded = bb.Length;

            // destroy the buffer
            Array.Resize(ref bb, 0);
        }

        private byte[] GetBytes()
        {
            byte[] workingByte = new byte[_length];
            using (FileStream byteStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byteStream.Seek(_offset, SeekOrigin.Begin);
                int length = byteStream.Read(workingByte, 0, workingByte.Length);
                // Trims the buffer to the bytes actually read, so the last part is only as long as
                // the rest of the file. A single read is assumed to fill the range.
                Array.Resize(ref workingByte, length);
            }
            return workingByte;
        }

        private string BuildUrl()
        {
            // The hash is sent in the query string so the server can check each part.
            return string.Format("{0}&index={1}&byteOffset={2}&hash={3}", _uploadUrl, _index, _offset, _hash);
        }

        /// <summary>
        /// Attempt to upload a single file part
        /// </summary>
        /// <param name="url"></param>
        /// <param name="contenttype"></param>
        /// <param name="postBytes"></param>
        /// <returns>"true" or "false" in string format</returns>
        private string Send(string url, string contenttype, byte[] postBytes)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = _httpTimeoutMs;
            request.Method = "POST";
            request.ContentType = contenttype;
            request.ContentLength = postBytes.Length;

            // Retrieve User credentials
            request.Credentials = CredentialCache.DefaultCredentials;
            
            // Handle Proxy server
            if (OnPremise.IsProxyConfigured())
            {
                request.Proxy = OnPremise.GetProxyObject(true);
            }

            string output;
            using (var postStream = request.GetRequestStream())
            {
                // Sending in 48 KB pieces gives a progress event after each piece.
                int chunkSendSize = 1024 * 48; // 48kb chunks
                
                long bytesLeft = postBytes.Length;
                long bytesSent = 0;

                // Break up the byte buffer in to chunks to send to storage
                do
                {
                    if (chunkSendSize > bytesLeft)
                    {
                        chunkSendSize = (int)bytesLeft;
                    }
                    postStream.Write(postBytes, (int)bytesSent, chunkSendSize);
                    bytesLeft = bytesLeft - chunkSendSize;
                    bytesSent = bytesSent + chunkSendSize;
                    OnUpdateProgress(chunkSendSize);
                    // Before the final piece is written, the part waits until all lower-indexed
                    // parts have finished.
                    if (bytesLeft <= chunkSendSize)
                    {
                        WaitToFinish();
                    }
                } while (bytesLeft > 0);
                
                postStream.Close();
            }

            // Read back result of the byte buffer send transaction through the web request response
            using (var webResponse = (HttpWebResponse)request.GetResponse())
            {
                output = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                webResponse.Close();
            }

            // Check if the web request response is an error
            MeldaRixApiResponse<Object> resultsObject;
            try
            {
                resultsObject = SafeJsonConverter.Deserialize<MeldaRixApiResponse<Object>>(output);
                if (resultsObject.Error)
                {
                    LogManager.WriteLog(Trace.LogLevel.Error, Trace.LogMessageType.Error, string.Format("FilePartUploader::send Failed to send data. Response returned error"));
                    output = "false";
                }
                else
                {
                    output = "true";
                }
            }
            catch (Exception exception)
            {
                LogManager.WriteLog(Trace.LogLevel.Error, Trace.LogMessageType.Error, string.Format("FilePartUploader::send Failed to send data. Error parsing json response. Exception: {0} {1}", exception.Message, exception.StackTrace));
                output = "false";
            }

            return output;
        }

        // function exists to enforce last file chunk to finish last
        // otherwise, completing transaction too quickly throws a broken pipe error
        // function waits towards the exit until all other threads have been sent
        private void WaitToFinish()
        {
            // the first file part does not need to wait
            if(_index <= 0)
            {
                return;
            }

            // wait here until all active file parts with a lower index
            // have completed before sending the last chunk
            while (!CanThreadFinish())
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns true once no active part has a lower index. The list being read is shared and is
        /// not locked while it is enumerated.
        /// </summary>
        private bool CanThreadFinish()
        {
            foreach (var singleActiveThread in _uploader.GetActiveThreadQueueItems())
            {
                // Every active item is cast to FilePartUploader, so only parts should ever be
                // queued with this uploader.
                if (((FilePartUploader)singleActiveThread).Index < _index)
                {
                    return false;
                }
            }
            return true;
        }

        private void OnStarting()
        {
            EventHandler startingEvent = Starting;

            if (startingEvent != null)
            {
                startingEvent(this, new EventArgs());
            }
        }

        private void OnUpdateProgress(int bytesUploaded)
        {
            EventHandler updateProgress = UpdateProgress;
            if (updateProgress != null)
            {
                updateProgress(this, new FileUploadProgressArgs { BytesUploaded = bytesUploaded });
            }
        }

        private void OnCompleted()
        {
            EventHandler completedEvent = Completed;
            if (completedEvent != null)
            {
                completedEvent(this, new EventArgs());
            }
        }

        private void OnError(string errorMessage)
        {
            EventHandler errorEvent = Error;
            if (errorEvent != null)
            {
                errorEvent(this, new EventArgs());
            }
        }

        public void Dispose() { }
    }
}
