/*
 * Holds the settings for one threaded upload request. The two properties check their input, while
 * the public fields are stored exactly as set.
 */
namespace FileCopyService.FileTransfer.Model
{
    public class ThreadedFileUploadRequest
    {
        private int _numberOfThreads = 4;

        /// <summary>
        /// 600000 ms is ten minutes; the constructor sets this same value again through the
        /// property.
        /// </summary>
        private int _httpTimeout = 600000; // 60 seconds * 10 * 1000 ms

        public int HttpTimeout
        {
            get { return _httpTimeout; }
            // Values of 1 or less are ignored and the previous timeout stays, so setting 0 leaves
            // 600000.
            set {
                if (value > 1)
                {
                    _httpTimeout = value;
                }
            }
        }

        public int NumberOfThreads
        {
            get { return _numberOfThreads; }
            // Clamps to at least 1, so setting 0 or -3 stores 1.
            set { _numberOfThreads = value > 1 ? value : 1; }
        }

        public string FilePath;
        public int PartSize;
        public string FileName;
        public string ParentId;
        public string BatchId;
        public string EncParams;
        public bool IsBatch;
        public bool IsBatchLast;
        public bool Overwrite;
        
        public string AppUrl;
        public string StorageCenterUrl;
        public string AuthId;

        public string Tool;

        public bool useAppUrlComposition;

        public StatusHandler StatusHandler;

        public ThreadedFileUploadRequest()
        {
            this.HttpTimeout = 600000;
        }
    }
}
