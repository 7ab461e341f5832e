/*
 * Completes threaded uploads. POST and GET requests both hand the whole incoming request to the
 * threaded upload service, which builds the response, so the two verbs behave identically.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using NetworkShareConnector.CICO;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class ThreadedFileFinishController : ApiController
    {
        protected IThreadedUploadService _uploadService;

        /// <summary>
        /// Without injection, the upload service is built around a new CICO service; the other
        /// constructor rejects a null service with ArgumentNullException.
        /// </summary>
        public ThreadedFileFinishController(): 
            this(new ThreadedUploadService( CicoClientWrapper.CreateCicoService()))
        {
        }

        public ThreadedFileFinishController(IThreadedUploadService threadedUploadService)
        {
            _uploadService = threadedUploadService ?? throw new ArgumentNullException(nameof(threadedUploadService));
        }

        [HttpPost]
        public async Task<HttpResponseMessage> Create()
        {
            return await _uploadService.HandleUploadFinish(Request);
        }
        
        [HttpGet]
        public async Task<HttpResponseMessage> Get()
        {
            return await _uploadService.HandleUploadFinish(Request);
        }
    }    
}
