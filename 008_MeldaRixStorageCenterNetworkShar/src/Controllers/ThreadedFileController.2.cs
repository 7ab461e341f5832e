/*
 * Exposes a POST endpoint at v3/ThreadedFile that hands the request context wrapper to the
 * threaded upload service and returns its result unchanged. The controller adds only the
 * authorization attribute and the route; parsing, validation and the response all come from the
 * service.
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
	public class ThreadedFileController
	{
		private readonly IHttpContextWrapper _httpContext;
		private readonly IThreadedUploadService _uploadService;

		/// <summary>
		/// Constructor for ThreadedFileController Controller
		/// </summary>
		/// <param name="httpContext">IHttpContextWrapper</param>
		/// <param name="uploadService">ThreadedUploadService</param>
		public ThreadedFileController(IHttpContextWrapper httpContext,
			IThreadedUploadService uploadService)
		{
			_httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
			_uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
		}

		[CifsAuthorize("Cookie"), Route("~/v3/ThreadedFile"), HttpPost]
		public async Task<IResult> Create()
		{
			// The wrapper is passed rather than parsed request data, so the service reads the
			// request itself.
			return await _uploadService.HandleUploadData(_httpContext);
		}
	}
}
