/*
 * Accepts threaded file uploads by passing the raw POST request to an IThreadedUploadService,
 * which produces the response. The default constructor backs that service with a CICO service.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class ThreadedFileController : ApiController
    {
        protected IThreadedUploadService _uploadService;

        public ThreadedFileController() : this(new ThreadedUploadService(
            CICO.CicoClientWrapper.CreateCicoService())) { }

        public ThreadedFileController(IThreadedUploadService threadedUploadService)
        {
            // A null service is rejected at construction rather than on the first upload.
            _uploadService = threadedUploadService ?? throw new ArgumentNullException(nameof(threadedUploadService));
        }

        [HttpPost]
        public HttpResponseMessage Create() => this._uploadService.HandleUploadData(Request);
    }
}
