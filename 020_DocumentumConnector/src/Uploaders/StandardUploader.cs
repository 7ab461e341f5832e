/*
 * Builds the chunk URI for a standard upload. OnPostConfigure makes a new upload id and points
 * ChunkUri at upload.aspx on the current host over HTTPS. The URI carries the parent id plus the
 * optional tool, batch, overwrite, raw, details and title parameters, which the shared
 * query-string helpers append. Nothing is saved or registered first, so the new id exists only
 * inside the URI.
 */
using System;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using System.Text;

namespace DocumentumConnector.Uploaders
{
    public class StandardUploader : Uploader
    {
        public StandardUploader() : base(UploadMethod.Standard)
        {
        }

        /// <summary>
        /// Always returns true; setting ChunkUri is its only effect.
        /// </summary>
        public override bool OnPostConfigure()
        {
            Guid uploadId = Guid.NewGuid();

            StringBuilder theUri = new StringBuilder();

            HttpRequest request = HttpContext.Current.Request;
            // The scheme is always https, whatever scheme the current request used. Authority
            // keeps any non-default port, and ApplicationPath adds the virtual directory.
            string currentServer = "https://" + request.Url.Authority + request.ApplicationPath;
            theUri.Append(currentServer);
            theUri.Append("/upload.aspx?uploadid=");
            theUri.Append(uploadId);
            theUri.Append("&parentid=");
            theUri.Append(ParentId);

            ConnectorQueryStringUtils.AppendTool(theUri, Tool);
            ConnectorQueryStringUtils.AppendIsBatchLast(theUri, BatchId, IsBatchLast);
            ConnectorQueryStringUtils.AppendOverwrite(theUri, Overwrite);
            ConnectorQueryStringUtils.AppendIsRaw(theUri, IsRaw);
            ConnectorQueryStringUtils.AppendDetails(theUri, Details);
            ConnectorQueryStringUtils.AppendTitle(theUri, Title);
            //can ignore the Threadcount parameter -- because the standard uploader will not take the threadID argument.

            ChunkUri = new Uri(theUri.ToString());

            return true;
        }
    }
}
