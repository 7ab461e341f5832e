/*
 * Prepares a threaded upload, where chunks go to one endpoint and a separate call finishes the
 * file. It creates and saves a ThreadedUpload that records the thread count, registers it in
 * UploadList, and builds two URIs. ChunkUri points to /v3/ThreadedFile and FinishUri to
 * /v3/ThreadedFileFinish, and both carry the saved upload id and the record's batch id. The finish
 * URI writes its optional parameters inline instead of through the shared helpers, and adds the
 * thread count, the file name and, for non-empty files, the size.
 */
namespace DocumentumConnector.Uploaders
{
    using System;
    using System.Text;
    using System.Web;

    using MeldaRix.Api.Common;
    using MeldaRix.Api.Models;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.StorageCenter.Connector.Web.Shared;

    public class ThreadedUploader : Uploader
    {
        public ThreadedUploader() : base(UploadMethod.Threaded)
        {
        }

        private ThreadedUpload GetResumeOrNewUpload(string filename, int numberOfUploadThreads, long fileSize,
                                                    string batchID, string tool, bool uploadResumeSupported, bool skipResumeCheck)
        {
            var upload = new ThreadedUpload {Filename = filename, FileSize = fileSize};
  
            // An empty batch id is replaced by the first 10 hex digits of a new GUID in "n"
            // format. Any other value, including null, is kept as given.
            upload.BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID;
            upload.BytesReceivedSoFar = 0;
            upload.NumberOfUploadThreads = numberOfUploadThreads;
            upload.Tool = tool;

            UploadLogic.SetFileNameAndStreamProperties(upload);
            return upload;
        }

        public override bool OnPostConfigure()
        {
            ThreadedUpload upload = GetResumeOrNewUpload(FileName, ThreadCount, FileSize, BatchId, Tool, CanResume, true);

            if (UploadPath.EndsWith("\\") == false)
            {
                UploadPath = UploadPath + "\\";
            }

            // Save must come before UploadId is read, because the id used in both URIs comes from
            // the saved record.
            upload.Save();

            // A size of -1 means unknown, so the upload is registered without a length.
            if (upload.FileSize != -1)
            {
                UploadList.AddStreamingUpload(upload.UploadId, upload.FileSize);
            }
            else
            {
                UploadList.AddStreamingUpload(upload.UploadId);
            }

            UploadId = upload.UploadId;

            var thisContext = HttpContext.Current;

            HttpRequest request = thisContext.Request;
            string currentServer = "https://" + request.Url.Authority + request.ApplicationPath;
            StringBuilder theUri = new StringBuilder();
            // These URIs use upload.BatchId, so a generated batch id reaches the server. The
            // helper call for IsBatchLast below still receives the original BatchId property.
            theUri.Append(string.Concat(currentServer, "/v3/ThreadedFile?uploadid=", UploadId, "&batchid=", upload.BatchId,
                                        "&parentid=", ParentId));

            ConnectorQueryStringUtils.AppendTool(theUri, Tool);
            ConnectorQueryStringUtils.AppendIsBatchLast(theUri, BatchId, IsBatchLast);
            ConnectorQueryStringUtils.AppendOverwrite(theUri, Overwrite);
            ConnectorQueryStringUtils.AppendIsRaw(theUri, IsRaw);
            ConnectorQueryStringUtils.AppendDetails(theUri, Details);
            ConnectorQueryStringUtils.AppendTitle(theUri, Title);

            StringBuilder theUriFinish = new StringBuilder();
            // Unlike the chunk URI, the parent id and file name are URL-encoded here. The t
            // parameter carries ThreadCount, so 4 threads gives &t=4.
            theUriFinish.Append(string.Concat(currentServer, "/v3/ThreadedFileFinish?uploadid=", UploadId, "&batchid=", upload.BatchId,
                                        "&parentid=", HttpUtility.UrlEncode(ParentId), "&t=", ThreadCount.ToString(), "&filename=", HttpUtility.UrlEncode(FileName)));
            
            // With no tool the key sent is uploadtool=API. Otherwise the key is tool=, and the
            // value is appended without encoding.
            if (string.IsNullOrEmpty(Tool))
            {
                theUriFinish.Append("&uploadtool=API");
            }
            else
            {
                theUriFinish.AppendFormat("&tool={0}", Tool);
            }

            if (Overwrite)
            {
                theUriFinish.Append("&overwrite=true");
            }

            if (IsRaw)
            {
                theUriFinish.Append("&raw=1");
            }

            // Only null omits details; an empty string still sends an empty details= parameter.
            if (Details != null)
            {
                theUriFinish.Append("&details=" + HttpUtility.UrlEncode(Details));
            }

            // A title made only of whitespace is treated as missing and is left out.
            if (!NeatUploadUtils.IsNullOrWhiteSpace(Title))
            {
                theUriFinish.Append("&title=" + HttpUtility.UrlEncode(Title));
            }

            // filesize is sent only when IsEmptyFile is false. For example, 1048576 bytes gives
            // &filesize=1048576.
            if (!IsEmptyFile)
            {
                theUriFinish.AppendFormat("&filesize={0}", HttpUtility.UrlEncode(FileSize.ToString()));
            }

            ChunkUri = new Uri(theUri.ToString());
            FinishUri = new Uri(theUriFinish.ToString());

            return true;
        }
    }
}
