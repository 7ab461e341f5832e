/*
 * Prepares a streamed upload. It builds a StreamingUpload record for the file, saves it, registers
 * its id in UploadList, and then points ChunkUri at upload-streaming-2.aspx with that id and the
 * parent id. Order matters: UploadId is read from the saved record, so Save runs before the id is
 * registered or copied into the URI. The optional parameters are appended by the same query-string
 * helpers the other uploaders use.
 */
namespace DocumentumConnector.Uploaders
{
    using System;
    using System.Text;
    using System.Web;

    using MeldaRix.Api.Models;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.StorageCenter.Connector.Web.Shared;

    public class StreamedUploader : Uploader
    {
        private bool _canResume;
        private long _resumeFileSize;
        private long _resumeIndex;
        private string _resumeFileHash;

        public StreamedUploader() : base(UploadMethod.Streamed)
        {
        }

        /// <summary>
        /// Always builds a fresh record with zero bytes received. An empty batch id becomes the
        /// first 10 characters of a new GUID in "n" format (32 hex digits, no hyphens), for example
        /// 10 hex digits such as 3f2a9c01bd. A null batch id is kept, because only "" is compared.
        /// </summary>
        private StreamingUpload GetResumeOrNewUpload(string filename, long fileSize, string batchID, string tool,
                                                     bool uploadResumeSupported, bool skipResumeCheck)
        {
            var upload = new StreamingUpload {Filename = filename, FileSize = fileSize};
            upload.BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID;

            upload.BytesReceivedSoFar = 0;
            upload.Tool = tool;

            UploadLogic.SetFileNameAndStreamProperties(upload);
            return upload;
        }

        public override bool OnPostConfigure()
        {
            StreamingUpload upload = GetResumeOrNewUpload(FileName, FileSize, BatchId, Tool, CanResume, true);

            // Makes sure UploadPath ends with a backslash. This changes inherited state, not the
            // URI built below.
            if (UploadPath.EndsWith("\\") == false)
            {
                UploadPath = UploadPath + "\\";
            }

            upload.Save();

            // A FileSize of -1 is treated as unknown size, so the upload is registered without a
            // length.
            if (upload.FileSize != -1)
            {
                UploadList.AddStreamingUpload(upload.UploadId, upload.FileSize);
            }
            else
            {
                UploadList.AddStreamingUpload(upload.UploadId);
            }

            // Copies the id from the saved record so that callers and the URI below use the same
            // value.
            UploadId = upload.UploadId;


            var thisContext = HttpContext.Current;
            HttpRequest request = thisContext.Request;

            string currentServer = "https://" + request.Url.Authority + request.ApplicationPath;
            StringBuilder theUri = new StringBuilder();
            theUri.Append(string.Concat(currentServer, "/upload-streaming-2.aspx?uploadid=", UploadId, "&parentid=",
                                        ParentId));

            ConnectorQueryStringUtils.AppendTool(theUri, Tool);
            ConnectorQueryStringUtils.AppendIsBatchLast(theUri, BatchId, IsBatchLast);
            ConnectorQueryStringUtils.AppendOverwrite(theUri, Overwrite);
            ConnectorQueryStringUtils.AppendIsRaw(theUri, IsRaw);
            ConnectorQueryStringUtils.AppendDetails(theUri, Details);
            ConnectorQueryStringUtils.AppendTitle(theUri, Title);

            ChunkUri = new Uri(theUri.ToString());

            return true;
        }
    }
}
