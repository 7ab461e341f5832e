/*
 * Accepts the data of a threaded upload by POST and passes the request to
 * ThreadedUploadService.HandleUploadData. When the authorize attribute has stored a grant in
 * HttpContext.Items, the handling runs through the grant. Both failure callbacks answer 401.
 * Without a grant, the data is handled directly.
 */
using System;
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
	/// ThreadedFileController Controller Class
	/// </summary>
	[ThreadedUploadAuthorize(false)]
	[SetSessionCookie(enable: false)]
	public class ThreadedFileController : ApiController
	{
		#region Properties
		/// <summary>
		/// Threaded upload service.
		/// </summary>
		protected ThreadedUploadService UploadService = new ThreadedUploadService();
		#endregion

		#region Methods
		[HttpPost]
		public async System.Threading.Tasks.Task<HttpResponseMessage> Create()
		{
			// The pattern match fails when nothing is stored under GrantKey or the stored object
			// is not a ThreadedUploadGrant.
			if (HttpContext.Current.Items[ThreadedUploadAuthorizeAttribute.GrantKey] is ThreadedUploadGrant grant)
			{
				// Task.FromResult wraps the synchronous handler result to fit the asynchronous
				// callback, and the failure message is ignored.
				return await grant.RunAsync(
					false,
					() => Task.FromResult(this.UploadService.HandleUploadData(this.Request)),
					() => this.Request.CreateResponse(HttpStatusCode.Unauthorized),
					(msg) => this.Request.CreateResponse(HttpStatusCode.Unauthorized));
			}

			return this.UploadService.HandleUploadData(this.Request);
		}
		#endregion
	}
}
