/*
 * Accepts posted upload data and hands the whole request to ThreadedUploadService, returning its
 * response unchanged.
 */
using DocumentumConnector.Uploaders;
using DocumentumConnector.Util;
using System.Net.Http;
using System.Web.Http;

namespace DocumentumConnector.Controllers
{
	[SetSessionCookie]
	[CustomAuthorize]
	public class ThreadedFileController : ApiController
	{
		/// <summary>
		/// Each controller instance creates its own service object rather than receiving one from
		/// outside.
		/// </summary>
		protected ThreadedUploadService UploadService = new ThreadedUploadService();

		[HttpPost]
		public HttpResponseMessage Create()
		{
			return UploadService.HandleUploadData(base.Request);
		}
	}
}
