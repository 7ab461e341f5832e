/*
 * Finishes an upload by passing the request to the upload service and awaiting the response it
 * builds.
 */
using SharePointConnector.Uploaders;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace SharePointConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class ThreadedFileFinishController : ApiController
    {
        protected ThreadedUploadService UploadService = new ThreadedUploadService();

        [HttpPost]
        public async Task<HttpResponseMessage> Create()
        {
            return await UploadService.HandleUploadFinish(Request);
        }

        /// <summary>
        /// GET runs the same finish call as POST, so either verb ends an upload.
        /// </summary>
        [HttpGet]
        public async Task<HttpResponseMessage> Get()
        {
            return await UploadService.HandleUploadFinish(Request);
        }
    }
}
