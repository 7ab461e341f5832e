/*
 * Completes an upload by passing the request to ThreadedUploadService.HandleUploadFinishAsync and
 * awaiting its response.
 */
using DocumentumConnector.Uploaders;
using DocumentumConnector.Util;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace DocumentumConnector.Controllers
{
	[SetSessionCookie]
	[CustomAuthorize]
	public class ThreadedFileFinishController : ApiController
	{
		protected ThreadedUploadService UploadService = new ThreadedUploadService();

		[HttpPost]
		public async Task<HttpResponseMessage> Create()
		{
			return await UploadService.HandleUploadFinishAsync(base.Request);
		}

		/// <summary>
		/// GET and POST both reach the same finish handler, so either verb triggers identical
		/// completion handling.
		/// </summary>
		[HttpGet]
		public async Task<HttpResponseMessage> Get()
		{
			return await UploadService.HandleUploadFinishAsync(base.Request);
		}
	}
}
