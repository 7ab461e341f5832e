/*
 * Prepares a streamed upload. A new StreamingUpload job is built from the configured file name,
 * size, batch and tool, then saved and registered with UploadList, and its UploadId becomes the
 * upload ID in the chunk URL. The URL targets upload-streaming-2.aspx under the current
 * application and carries the same optional query parameters that StandardUploader appends, and it
 * is stored in ChunkUri. OnPostConfigure reads all of those properties, so it must run after they
 * are set.
 */
using System.Text;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public class StreamedUploader : Uploader
    {
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        public StreamedUploader()
            : base(UploadMethod.Streamed, null) { }

        /// <summary>
        /// Always builds a fresh job with zero bytes received. An empty batch ID is replaced by the
        /// first 10 characters of a GUID in dash-free "n" format, which gives 10 hex digits.
        /// </summary>
        private StreamingUpload GetResumeOrNewUpload(string filename, long fileSize, string batchID, string tool, bool uploadResumeSupported, bool skipResumeCheck)
        {
            var job = new StreamingUpload
            {
                Filename = filename,
                FileSize = fileSize,
                BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID,
                BytesReceivedSoFar = 0,
                Tool = tool
            };
            UploadLogic.SetFileNameAndStreamProperties(job);
            return job;
        }

        public override bool OnPostConfigure()
        {
            var uploadJob = GetResumeOrNewUpload(FileName, FileSize, BatchId, Tool, CanResume, true);

            if (!UploadPath.EndsWith("\\"))
                UploadPath += "\\";

            uploadJob.Save();

            // A size of -1 means the size is not known yet, so the upload is registered without a
            // total; any other value is passed as the expected size.
            if (uploadJob.FileSize != -1)
                UploadList.AddStreamingUpload(uploadJob.UploadId, uploadJob.FileSize);
            else
                UploadList.AddStreamingUpload(uploadJob.UploadId);

            UploadId = uploadJob.UploadId;

            var request = _httpContext.Request;
            var authority = "https://" + request.Url.Authority + request.ApplicationPath;
            
            var url = new StringBuilder(authority + "/upload-streaming-2.aspx?uploadid=" + UploadId + "&parentid=" + ParentId);
            url.AppendTool(Tool);
            url.AppendIsBatchLast(BatchId, IsBatchLast);
            url.AppendOverwrite(Overwrite);
            url.AppendIsRaw(IsRaw);
            url.AppendDetails(Details);
            url.AppendTitle(Title);
            ChunkUri = new Uri(url.ToString());

            return true;
        }
    }
}
