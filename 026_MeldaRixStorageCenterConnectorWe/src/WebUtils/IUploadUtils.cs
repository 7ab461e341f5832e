using System.Collections.Specialized;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils
{
    public interface IUploadUtils
    {
        /// <summary>
        /// Gets the UploadParams from the current HttpContext depending on the
        /// values and type of request being processed.
        /// </summary>
        NameValueCollection GetUploadParamsFromCurrentHttpContext();
    }
}
