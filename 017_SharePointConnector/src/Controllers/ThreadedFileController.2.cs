/*
 * Takes a POST of upload data and passes the whole request to the upload service, returning its
 * response unchanged.
 */
using System.Net.Http;
using System.Web.Http;
using SharePointConnector.Uploaders;

namespace SharePointConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class ThreadedFileController : ApiController
    {
        /// <summary>
        /// Each controller instance creates its own upload service.
        /// </summary>
        protected ThreadedUploadService UploadService = new ThreadedUploadService();

        [HttpPost]
        public HttpResponseMessage Create()
        {
            return UploadService.HandleUploadData(Request);
        }
    }
}
