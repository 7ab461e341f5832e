using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using SharePointConnector.Util;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(true)]
    public class SharesController : ApiController
    {
        private readonly ILogger<SharesController> _logger = new SzcLogger<SharesController>();

        public static System.Collections.Generic.IDictionary<string, string> GetNavigationProperties()
        {
            var properties = new System.Collections.Generic.Dictionary<string, string>
            {
                {"Send", "Shares"}
            };
            return properties;
        }

        [AcceptVerbs("POST")]
        public async System.Threading.Tasks.Task<MeldaRix.Api.Models.Share> Create(MeldaRix.Api.Models.Share share, bool notify = false, bool direct = false)
        {
            _logger.LogDebug("Entering Shares/Create");

            if (share == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.");
            }

            // A direct link returns at once, so no empty share is created and no background copy
            // is queued.
            if (direct)
            {
                return await ShareUtility.GetDirectLink(share);
            }

            // Files are resolved before the share exists, so an invalid item stops the request
            // before anything is created remotely.
            var files = ShareUtility.GetFiles(share.Items);

            // Using pass-through authenticated client to create share.
            var sfClient = Request.Properties["SFClient"] as IInternalMeldaRixClient;
            sfClient.UpdateSupportedCultures(Request.Headers.AcceptLanguage);

            // An empty share is created first; the files are copied to it afterwards in the background,
            // so the request does not wait until all files are copied.
            share = await ShareUtility.CreateEmptyShareAsync(sfClient, share, notify, files);

            if (share == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
            }

            // The identity is captured now because HttpContext.Current is not available inside the
            // background work item.
            var user = HttpContext.Current.User.Identity;

            // Once the share is created, start asynchronously copying the selected Shares/SP items to MeldaRix.
            HostingEnvironment.QueueBackgroundWorkItem(ct => ShareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, user, null));

            _logger.LogDebug($"Exiting Shares/Create");

            return share;
        }

        [AcceptVerbs("POST")]
        public async System.Threading.Tasks.Task<MeldaRix.Api.Models.Share> CreateSend(MeldaRix.Api.Models.ShareSendParams shareSendParams)
        {
            _logger.LogDebug("Entering Shares/CreateSend");


            if (shareSendParams == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid Argument Share.parameters");
            }

            // Unlike Create, there is no direct-link path here; every call creates a share and
            // queues a copy.
            var files = ShareUtility.GetFiles(shareSendParams.Items);

            // Using pass-through authenticated client to create share.
            var sfClient = Request.Properties["SFClient"] as IInternalMeldaRixClient;
            sfClient.UpdateSupportedCultures(Request.Headers.AcceptLanguage);

            // An empty share is created first; the files are copied to it afterwards in the background,
            // so the request does not wait until all files are copied.
            var share = await ShareUtility.CreateEmptyShareAsync(sfClient, shareSendParams, files);

            if (share == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Failed to create Share.");
            }

            var user = HttpContext.Current.User.Identity;

            // Once the share is created, start asynchronously copying the selected Shares/SP items to MeldaRix.
            HostingEnvironment.QueueBackgroundWorkItem(ct => ShareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, user, shareSendParams));

            _logger.LogDebug($"Exiting Shares/CreateSend");

            return share;
        }
    }
}
