/*
 * Builds the chunk upload URL for a standard upload. A fresh GUID serves as the upload ID, and the
 * parent folder ID plus the optional tool, batch, overwrite, raw, details and title values are
 * appended as query parameters before the result is stored in ChunkUri. Unlike the streamed path,
 * no job is saved and UploadId is not set here; the generated ID exists only in the URL.
 */
using System.Text;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public class StandardUploader : Uploader
    {
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        public StandardUploader(IFileUtility fileUtility)
            : base(UploadMethod.Standard, fileUtility) { }

        public StandardUploader()
            : base(UploadMethod.Standard, null) { }

        public override bool OnPostConfigure()
        {
            var uploadId = Guid.NewGuid().ToString();

            var request = _httpContext.Request;
            // The scheme is always https, whatever the scheme of the incoming request, and the
            // application path is kept so the page resolves under the current application.
            var authority = "https://" + request.Url.Authority + request.ApplicationPath;

            var url = new StringBuilder();
            url.Append(authority);
            url.Append("/upload.aspx?uploadid=");
            url.Append(uploadId);
            url.Append("&parentid=");
            url.Append(ParentId);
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
