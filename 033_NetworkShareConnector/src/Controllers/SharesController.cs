/*
 * Creates cloud shares of network share files. Each action resolves the requested items to files,
 * creates an empty share through the client stored on the request, and returns that share at once.
 * It also queues a background job that copies the files into the share. Create can instead return
 * a direct download link and skip creation entirely. CreateSend builds the share from send
 * parameters and also hands those parameters to the copy job.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using static MeldaRix.Libraries.StorageCenter.Utils;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(true)]
    public class SharesController : ApiController
    {
        private readonly IShareUtility _shareUtility;
        private readonly ILogger<SharesController> _logger;

        /// <summary>
        /// Default constructor taking zero parameters.
        /// </summary>
        public SharesController()
        {
            _shareUtility = new ShareUtility(new MeldaRix.StorageCenter.Web.Shared.Authentication.AuthService(), new MeldaRix.StorageCenter.Connector.Web.Shared.Util.MeldaRixClientFactory(),
                new MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.NetworkShareSerializer(), new SzcLogger<ShareUtility>());
            _logger = new SzcLogger<SharesController>();
        }

        /// <summary>
        /// Returns a single entry pairing Send with Shares; a new dictionary is built on each call,
        /// so a caller's changes do not carry over.
        /// </summary>
        public static IDictionary<string, string> GetNavigationProperties()
        {
            return new Dictionary<string, string>
            {
                {
                    "Send", "Shares"
                }
            };
        }

        /// <summary>
        /// Create a Share
        /// </summary>
        /// <param name="share">Share object to create</param>
        /// <param name="notify">
        /// If true, email notifications are sent for the Share.
        /// </param>
        /// <param name="direct">
        /// If true, generates links for direct download.
        /// Else, create a share for sending.
        /// Defaults to false.
        /// </param>
        [AcceptVerbs("POST")]
        public async Task<Share> Create(Share share, bool notify = false, bool direct = false)
        {
            _logger.LogDebug("Entering Shares/Create");
            if (share == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.");
            }

            // With direct set, the share goes straight to GetDirectLink, and none of the file
            // lookup, share creation or background copy below runs.
            if (direct) return await this._shareUtility.GetDirectLink(share, Request.RequestUri);

            var files = this._shareUtility.GetFiles(share.Items);
            // The client is read from the request's SFClient property with an as cast, so the
            // request must carry an IInternalMeldaRixClient under that key.
            var sfClient = Request.Properties["SFClient"] as IInternalMeldaRixClient;

            // Supported cultures are set from the Accept-Language header before the share is
            // created.
            sfClient.UpdateSupportedCultures(Request.Headers.AcceptLanguage);
            share = await _shareUtility.CreateEmptyShareAsync(sfClient, share, notify, files);
            if (share == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
            }

            // The identity is captured here because HttpContext.Current belongs to the request
            // thread and is not available inside the background work item.
            var identity = HttpContext.Current.User.Identity;

            // QueueBackgroundWorkItem runs the copy after this method returns, so the caller gets
            // the empty share before its files arrive. The token ct is signaled when the host
            // shuts down, and copy failures cannot reach this response.
            HostingEnvironment.QueueBackgroundWorkItem(ct => this._shareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, identity));
            
            _logger.LogDebug("Exiting Shares/Create");
            return share;
        }
        
        [AcceptVerbs("POST")]
        public async Task<Share> CreateSend(ShareSendParams shareSendParams)
        {
            _logger.LogDebug("Entering Shares/Create");
            if (shareSendParams == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.parameters");
            }
            
            var files = this._shareUtility.GetFiles(shareSendParams.Items);
            var sfClient = Request.Properties["SFClient"] as IInternalMeldaRixClient;

            sfClient.UpdateSupportedCultures(Request.Headers.AcceptLanguage);
            // This overload builds the share from the send parameters, which are also passed to
            // the copy job queued below.
            Share share = await _shareUtility.CreateEmptyShareAsync(sfClient, shareSendParams, files);
            if (share == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
            }

            // Captured on the request thread for the same reason as in Create, since the
            // background copy runs without HttpContext.Current.
            var identity = HttpContext.Current.User.Identity;

            HostingEnvironment.QueueBackgroundWorkItem(ct => this._shareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, identity, shareSendParams));
            
            _logger.LogDebug("Exiting Shares/CreateSend");
            return share;
        }
    }
}
