/*
 * Settings for a threaded upload: file and part size, naming and target identifiers, batch flags,
 * and tuning values whose setters reject or clamp bad input.
 */
namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.FileTransfer.Model
{
    public class ThreadedFileUploadRequest
    {
        public string? FilePath;

        public int PartSize;

        public string? FileName;

        public string? ParentId;

        public string? BatchId;

        public bool IsBatch;

        public bool Overwrite;

        public string? AppUrl;

        public string? AuthId;

        public string? Tool;

        public StatusHandler? StatusHandler;

        private int _numberOfThreads = 4;

        /// <summary>
        /// Default HTTP timeout of 600,000 ms, which is ten minutes.
        /// </summary>
        private int _httpTimeout = 600000;

        public int HttpTimeout
        {
            get
            {
                return _httpTimeout;
            }
            set
            {
                // A value of 1 or less is ignored and the previous timeout is kept.
                if (value > 1)
                {
                    _httpTimeout = value;
                }
            }
        }

        public int NumberOfThreads
        {
            get
            {
                return _numberOfThreads;
            }
            set
            {
                // Any value below 2 becomes 1, so at least one thread is always requested.
                _numberOfThreads = ((value <= 1) ? 1 : value);
            }
        }

        public ThreadedFileUploadRequest()
        {
            HttpTimeout = 600000;
        }
    }
}
