/*
 * Two POST actions create a platform share for SharePoint items and hand the file copying to a
 * background job. Each one resolves the files from the request items and takes the platform client
 * from the request properties. It sets the client's cultures from the Accept-Language header and
 * then creates an empty share. After that it queues a copy job that runs under the caller's
 * Windows identity through HostingEnvironment.QueueBackgroundWorkItem. The share is returned as
 * soon as the job is queued, before any file has been copied.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.SearchWebServiceProxy;
using SharePointConnector.Uploaders;
using SharePointConnector.Util;
using Microsoft.Extensions.Logging;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointConnector.Controllers
{
	/// <summary>
	/// Shares Controller Class
	/// This defines methods that can be queried by the MeldaRix
	/// platform and exposes the results back to the user
	/// </summary>
	[CustomAuthorize]
	[SetSessionCookie(enable: true)]
	public class SharesController : ApiController
	{
		/// <summary>
		/// Writes the debug entry and exit markers for each action.
		/// </summary>
		private readonly ILogger<SharesController> _logger = new SzcLogger<SharesController>();

		public static IDictionary<string, string> GetNavigationProperties()
		{
			return new Dictionary<string, string>
			{
				{ "Send", "Shares" }
			};
		}

		#region Methods
		#region Public Methods
		[AcceptVerbs("POST")]
		public async Task<Share> Create(Share share, bool notify = false, bool direct = false)
		{
			_logger.LogDebug("Entering Shares/Create");
			if (null == share)
			{
				throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.");
			}

			// In direct mode the action returns the result of GetDirectLink, and it neither
			// creates a share nor queues a copy job.
			if (direct)
			{
				return await ShareUtility.GetDirectLink(share);
			}

			var files = ShareUtility.GetFiles(share.Items);
			// If the request properties hold no IInternalMeldaRixClient under "SFClient", the
			// as-cast gives null and the next call throws.
			var sfClient = this.Request.Properties["SFClient"] as IInternalMeldaRixClient;
			sfClient.UpdateSupportedCultures(this.Request.Headers.AcceptLanguage);


			// The created share replaces the incoming one, and a null result is reported as a 500
			// error.
			share = await ShareUtility.CreateEmptyShareAsync(sfClient, share, notify, files);

			if (null == share)
			{
				throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
			}

			//Queue to copy files
			ShareCopyJobScheduler.Queue(
				GetRequestIdentity(),
				(ct, jobIdentity) => ShareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, jobIdentity), HostingEnvironment.QueueBackgroundWorkItem);
			_logger.LogDebug("Exiting Shares/Create");
			// This returns while the copy job may still be pending, so the share can be returned
			// before its files are present.
			return share;
		}

		[AcceptVerbs("POST")]
		public async Task<Share> CreateSend(ShareSendParams shareSendParams)
		{
			_logger.LogDebug("Entering Shares/CreateSend");
			if (null == shareSendParams)
			{
				throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.parameters");
			}

			var files = ShareUtility.GetFiles(shareSendParams.Items);
			var sfClient = this.Request.Properties["SFClient"] as IInternalMeldaRixClient;
			sfClient.UpdateSupportedCultures(this.Request.Headers.AcceptLanguage);

			// The send parameters go into share creation and are also passed to the copy job.
			var share = await ShareUtility.CreateEmptyShareAsync(sfClient, shareSendParams, files);

			if (null == share)
			{
				throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
			}

			//Queue to copy files
			ShareCopyJobScheduler.Queue(
				GetRequestIdentity(),
				(ct, jobIdentity) => ShareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, jobIdentity, shareSendParams), HostingEnvironment.QueueBackgroundWorkItem);
			_logger.LogDebug("Exiting Shares/CreateSend");
			return share;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// This is called after the empty share already exists, so a 401 here means a share was
		/// created but no copy job was queued.
		/// </summary>
		private static WindowsIdentity GetRequestIdentity()
		{
			// The null-conditional chain gives null when there is no HttpContext or user, and that
			// case also falls into the 401 branch.
			var identity = HttpContext.Current?.User?.Identity as WindowsIdentity;
			if (identity == null || !identity.IsAuthenticated)
			{
				throw new ODataException(HttpStatusCode.Unauthorized, "Authenticated Windows identity required.");
			}

			return identity;
		}
		#endregion
		#endregion
	}
}
