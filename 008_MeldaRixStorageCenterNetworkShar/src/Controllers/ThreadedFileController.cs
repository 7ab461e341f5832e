/*
 * Serves the chunk step of threaded uploads. When the CifsThreadedUpload attribute has left a
 * ThreadedUploadGrant in the request items, the upload runs through that grant; otherwise the
 * upload service handles the request directly.
 */
using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Threading.Tasks;
using ApiControllerAttribute = Microsoft.AspNetCore.Mvc.ApiControllerAttribute;
using HttpPostAttribute = Microsoft.AspNetCore.Mvc.HttpPostAttribute;
using RouteAttribute = Microsoft.AspNetCore.Mvc.RouteAttribute;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    /// <summary>
    /// Threaded File Upload Controller (workerthread endpoint)
    /// </summary>
    [ApiController]
    public class ThreadedFileController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IThreadedUploadService _uploadService;

        public ThreadedFileController(
            IHttpContextWrapper httpContext,
            IThreadedUploadService uploadService)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        }

        /// <summary>
        /// Handles threaded file upload (workerthread endpoint)
        /// </summary>
        [CifsThreadedUpload(isFinish: false)]
        [Route("~/v3/ThreadedFile")]
        [HttpPost]
        public async Task<IResult> Create()
        {
            // With a grant, RunAsync is given three outcomes: run the upload service, or answer
            // 409 Conflict with no body for both the deferred and the duplicate case. The value
            // passed to the duplicate callback is discarded.
            if (_httpContext.Items.TryGetValue(CifsThreadedUploadAttribute.GrantKey, out var grantObject) &&
                grantObject is ThreadedUploadGrant grant)
            {
                return await grant.RunAsync<IResult>(
                    isFinish: false,
                    successResponse: () => _uploadService.HandleUploadData(_httpContext),
                    deferredResponse: () => Results.Conflict(null),
                    duplicateResponse: _ => Results.Conflict(null));
            }

            // When the key is missing or holds another type, the service runs directly, without
            // grant gating.
            return await _uploadService.HandleUploadData(_httpContext);
        }
    }
}
