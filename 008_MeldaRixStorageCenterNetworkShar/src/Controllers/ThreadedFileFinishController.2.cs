/*
 * Exposes v3/ThreadedFileFinish for both GET and POST, hands the request context to the threaded
 * upload service's finish step, and returns its result as is. It pairs with the ThreadedFile
 * endpoint, which forwards to the same service's data step; the controller keeps no state between
 * the two calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
	[ApiController]
	public class ThreadedFileFinishController
	{
		private readonly IHttpContextWrapper _httpContext;
		private readonly IThreadedUploadService _uploadService;

		/// <summary>
		/// Constructor for ThreadedFileFinishController Controller
		/// </summary>
		/// <param name="httpContext">IHttpContextWrapper</param>
		/// <param name="uploadService">ThreadedUploadService</param>
		public ThreadedFileFinishController(IHttpContextWrapper httpContext,
			IThreadedUploadService uploadService)
		{
			_httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
			_uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
		}

		/// <summary>
		/// A GET, which commonly carries no body, reaches the same finish handler as a POST.
		/// </summary>
		[CifsAuthorize("Cookie"), Route("~/v3/ThreadedFileFinish"), HttpPost, HttpGet]
		public async Task<IResult> Create()
		{
			return await _uploadService.HandleUploadFinish(_httpContext);
		}
	}
}
