/*
 * Immutable carrier for the settings of one upload request, covering target parent, file name and
 * size, batch and resume flags, overwrite, send and notification options. Every value is set once
 * through the constructor and exposed through a get-only property, and nothing is checked or
 * derived on the way in.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items
{
    public class ItemUploadRequest
    {
        public string ParentId { get; }
        public string Method { get; }
        public bool Raw { get; }
        public string FileName { get; }
        public long FileSize { get; }
        public string BatchId { get; }
        public bool BatchLast { get; }
        public bool CanResume { get; }
        public bool StartOver { get; }
        public string Tool { get; }
        public bool Overwrite { get; }
        public string Title { get; }
        public string Details { get; }
        public bool IsSend { get; }
        public string SendGuid { get; }
        public string OpId { get; }
        public int ThreadCount { get; }
        public string ResponseFormat { get; }
        public bool Notify { get; }
        public string BaseFileId { get; }

        /// <summary>
        /// Each argument is copied straight into the property of the same name without validation,
        /// so null strings and zero or negative numbers are stored as given.
        /// </summary>
        public ItemUploadRequest(
            string parentId,
            string method,
            bool raw,
            string fileName,
            long fileSize,
            string batchId,
            bool batchLast,
            bool canResume,
            bool startOver,
            string tool,
            bool overwrite,
            string title,
            string details,
            bool isSend,
            string sendGuid,
            string opId,
            int threadCount,
            string responseFormat,
            bool notify,
            string baseFileId)
        {
            ParentId = parentId;
            Method = method;
            Raw = raw;
            FileName = fileName;
            FileSize = fileSize;
            BatchId = batchId;
            BatchLast = batchLast;
            CanResume = canResume;
            StartOver = startOver;
            Tool = tool;
            Overwrite = overwrite;
            Title = title;
            Details = details;
            IsSend = isSend;
            SendGuid = sendGuid;
            OpId = opId;
            ThreadCount = threadCount;
            ResponseFormat = responseFormat;
            Notify = notify;
            BaseFileId = baseFileId;
        }
    }
}
