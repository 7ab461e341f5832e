/*
 * Serves the finish step of threaded uploads over POST or GET. It takes the same grant-or-direct
 * path as the chunk endpoint but calls HandleUploadFinish.
 */
using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Threading.Tasks;
using ApiControllerAttribute = Microsoft.AspNetCore.Mvc.ApiControllerAttribute;
using HttpGetAttribute = Microsoft.AspNetCore.Mvc.HttpGetAttribute;
using HttpPostAttribute = Microsoft.AspNetCore.Mvc.HttpPostAttribute;
using RouteAttribute = Microsoft.AspNetCore.Mvc.RouteAttribute;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    /// <summary>
    /// Threaded File Upload Finish Controller (workerthreadfinish endpoint)
    /// </summary>
    [ApiController]
    public class ThreadedFileFinishController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IThreadedUploadService _uploadService;

        public ThreadedFileFinishController(
            IHttpContextWrapper httpContext,
            IThreadedUploadService uploadService)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        }

        /// <summary>
        /// Handles threaded file upload finish (workerthreadfinish endpoint)
        /// </summary>
        [CifsThreadedUpload(isFinish: true)]
        [Route("~/v3/ThreadedFileFinish")]
        [HttpPost]
        [HttpGet]
        public async Task<IResult> Create()
        {
            // A deferred finish still gets a 409 Conflict. Unlike the chunk endpoint, a duplicate
            // finish returns the value passed to its callback as an Ok result with content type
            // application/json.
            if (_httpContext.Items.TryGetValue(CifsThreadedUploadAttribute.GrantKey, out var grantObject) &&
                grantObject is ThreadedUploadGrant grant)
            {
                return await grant.RunAsync<IResult>(
                    isFinish: true,
                    successResponse: () => _uploadService.HandleUploadFinish(_httpContext),
                    deferredResponse: () => Results.Conflict(null),
                    duplicateResponse: response => ApiResult.Ok(response, "application/json"));
            }

            // When the grant is missing or of another type, the finish handler runs directly.
            return await _uploadService.HandleUploadFinish(_httpContext);
        }
    }
}
