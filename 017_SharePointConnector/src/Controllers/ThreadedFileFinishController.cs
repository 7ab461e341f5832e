/*
 * Finishes a threaded upload by calling ThreadedUploadService.HandleUploadFinish, and it accepts
 * either POST or GET. When a grant sits in HttpContext.Items, the finish runs through
 * grant.RunAsync. One failure path answers 401, and the other turns its message into a response
 * through GetResponseMessage. Without a grant, the finish is handled directly.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using SharePointConnector.Uploaders;
using SharePointConnector.Util;

namespace SharePointConnector.Controllers
{
	/// <summary>
	/// ThreadedFileFinishController Controller class.
	/// </summary>
	[ThreadedUploadAuthorize(true)]
	[SetSessionCookie(enable: false)]
	public class ThreadedFileFinishController : ApiController
	{
		#region Properties
		/// <summary>
		/// Threaded upload service
		/// </summary>
		protected ThreadedUploadService UploadService = new ThreadedUploadService();
		#endregion

		#region Action Methods
		/// <summary>
		/// POST and GET both lead into FinishAsync, so either verb gives the same outcome.
		/// </summary>
		[HttpPost]
		public Task<HttpResponseMessage> Create()
		{
			return this.FinishAsync();
		}

		[HttpGet]
		public Task<HttpResponseMessage> Get()
		{
			return this.FinishAsync();
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Perform finishing of the upload process.
		/// </summary>
		/// <returns>HttpResponseMessage</returns>
		private async Task<HttpResponseMessage> FinishAsync()
		{
			// The grant stored by the authorize attribute decides whether the finish runs wrapped
			// by RunAsync or runs directly.
			if (HttpContext.Current.Items[ThreadedUploadAuthorizeAttribute.GrantKey] is ThreadedUploadGrant grant)
			{
				return await grant.RunAsync(
				true,
				() => this.UploadService.HandleUploadFinish(this.Request),
				() => this.Request.CreateResponse(HttpStatusCode.Unauthorized),
				ThreadedUploadService.GetResponseMessage);
			}

			// Without a grant, the finish runs with no 401 handling and no message-to-response
			// handling.
			return await this.UploadService.HandleUploadFinish(this.Request);
		}
		#endregion
	}
}
