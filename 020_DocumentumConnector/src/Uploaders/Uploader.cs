/*
 * Abstract base for the upload handlers. Configure copies the request options into properties and
 * fills in a batch id when none is given. It then clears any resume state, derives UploadPath and
 * ParentId from the item id, and hands over to the subclass hook OnPostConfigure, whose answer it
 * returns. GetSpecification packages the method, the three URIs and the resume fields into an
 * UploadSpecification, so it reflects whatever Configure and the subclass last set. Prepare is a
 * blocking HTTP GET helper for subclasses.
 */
using System;
using System.IO;
using System.Net;
using MeldaRix.Api.Models;
using MeldaRix.Api.Client;
using DocumentumConnector.Util;

namespace DocumentumConnector.Uploaders
{
	/// <summary>
    /// Abstract class that defines a MeldaRix upload process.
    /// This covers old style uploads (no longer supported`), modern streaming and threaded uploads. 
    /// </summary>
    public abstract class Uploader
    {
        public UploadMethod Method { get; protected set; }
        public string UploadId { get; protected set; }
        public Uri PrepareUri { get; protected set; }
        public Uri ChunkUri { get; protected set; }
        public Uri FinishUri { get; protected set; }
        public bool IsResume { get; protected set; }
        public long ResumeIndex { get; protected set; }
        public long ResumeFileSize { get; protected set; }
        public string ResumeFileHash { get; protected set; }
		public string UploadPath { get; protected set; }
		public string ParentId { get; protected set; }

        /// <summary>
        /// A negative size counts as empty as well as zero.
        /// </summary>
        public bool IsEmptyFile => (FileSize <= 0);
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public bool IsRaw { get; set; }
        public string BatchId { get; set; }
        public bool IsBatchLast { get; set; }
        public bool CanResume { get; set; }
        public bool StartOver { get; set; }
        public bool Unzip { get; set; }
        public string Tool { get; set; }
        public bool Overwrite { get; set; }
        public string Title { get; set; }
        public string Details { get; set; }
        public bool IsSend { get; set; }
        public string SendGuid { get; set; }
        public string OpId { get; set; }
        public int ThreadCount { get; set; }
        public string ResponseFormat { get; set; }
        public bool Notify { get; set; }

        public Uploader()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves Method at the enum's default value, so subclasses
        /// using it must set Method themselves.
        /// </summary>
        public Uploader(UploadMethod method)
        {
            Method = method;
        }

        public bool Configure(
            string sfItemId, 
            string fileName, 
            long fileSize, 
            bool raw = false, 
            string batchId = null, 
            bool isBatchLast = false, 
            bool canResume = false, 
            bool startOver = true, 
            bool unzip = false, 
            string tool = "apiv3", 
            bool overwrite = true, 
            string title = null, 
            string details = null, 
            bool isSend = false, 
            string sendGuid = null, 
            string opid = null, 
            int threadCount = 4, 
            string responseFormat = null, 
            bool notify = false
            )
        {
            FileName = fileName;
            FileSize = fileSize;
            IsRaw = raw;
            BatchId = batchId;
            IsBatchLast = isBatchLast;
            CanResume = canResume;
            StartOver = startOver;
            Unzip = unzip;
            Tool = tool;
            Overwrite = overwrite;
            Title = title;
            Details = details;
            IsSend = isSend;
            SendGuid = sendGuid;
            OpId = opid;
            ThreadCount = threadCount;
            ResponseFormat = responseFormat;
            Notify = notify;

            // Only null triggers a new GUID. An empty string is kept as the batch id.
            if (BatchId == null)
            {
                BatchId = Guid.NewGuid().ToString();
            }

            // Every Configure call resets resume state, so reconfiguring an instance discards
            // earlier resume data. The hash becomes an empty string, not null.
            IsResume = false;
            ResumeIndex = 0;
            ResumeFileSize = 0;
            ResumeFileHash = "";

            var serializer = DocumentumSerializer.GetInstance();
            // UploadPath holds the name resolved from the item id, while ParentId keeps the raw
            // id.
            UploadPath = DocumentumUtility.GetNameFromId(sfItemId);
			ParentId = sfItemId;
            // Configure succeeds or fails exactly as the subclass's post-configuration step
            // reports.
            return OnPostConfigure();
        }
        public abstract bool OnPostConfigure();

        public UploadSpecification GetSpecification(ODataContext context)
        {
            // ResumeFileSize is exposed to clients as ResumeOffset.
            return new UploadSpecification
            {
                Context = context, Method = Method, PrepareUri = PrepareUri, ChunkUri = ChunkUri, FinishUri = FinishUri,
                IsResume = IsResume, ResumeIndex = ResumeIndex, ResumeOffset = ResumeFileSize, ResumeFileHash = ResumeFileHash,
            };
        }

        protected string Prepare(string url)
        {
            // Sends a synchronous GET using the process's default credentials with a 600000 ms
            // (ten minute) timeout. GetResponse throws WebException on error statuses, so only a
            // successful response body is returned, read whole as a string.
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = 600000;
            var response = (HttpWebResponse) request.GetResponse();
            var stream = response.GetResponseStream();
            var sr = new StreamReader(stream);
            var ret = sr.ReadToEnd();
            sr.Close();
            response.Close();
            return ret;
        }
    }
}
