using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Background;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    /// <summary>
    /// This is the entry point from the MeldaRix API to create a share.  Upon receiving API call,
    /// it will call out to the MeldaRixClient to authenticate - using this connectors principal. Once authenticated,
    /// the post body contains a complete Share object, which will include a filename and fileid per reference.
    /// Lookup the file reference in the CIFS file system, and call Upload API to complete the POST back to Meldarix
    /// at the end of this, API back to the meldarix server, then complete the share object.
    /// </summary>
    [ApiController]
    public class SharesController : ControllerBase
    {
        private readonly IShareUtility _shareUtility;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly ILogger<SharesController> _logger;

        /// <summary>
        /// Constructor for Shares Controller
        /// </summary>
        /// <param name="shareUtility">ShareUtility Service</param>
        /// <param name="meldaRixClientFactory">MeldaRixClientFactory</param>
        /// <param name="taskQueue">BackgroundTaskQueue</param>
        /// <param name="logger">ILogger</param>
        public SharesController(IShareUtility shareUtility,
            IMeldaRixClientFactory meldaRixClientFactory,
            IBackgroundTaskQueue taskQueue,
            ILogger<SharesController> logger)
        {
            _shareUtility = shareUtility ?? throw new ArgumentNullException(nameof(shareUtility));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Creates a share from files on the network shares and returns it before any bytes are
        /// uploaded. The upload runs later on the background queue, so a returned share can still
        /// be incomplete or fail afterwards.
        /// </summary>
        [CifsAuthorize(AuthenticationSchemes = "Cookie", PerformZuidLookup = true), Route("~/v3/Shares"), HttpPost]
        public async Task<Share> Create(Share share, bool notify = false, bool direct = false, CancellationToken ct = default(CancellationToken))
        {
            _logger.LogDebug("Entering Shares/Create");

            if (share == null) throw new ODataException(System.Net.HttpStatusCode.BadRequest, $"Invalid Argument Share.");

            // A direct link is returned before any files are resolved or a client is created, so
            // this path never queues background work.
            if (direct)
            {
                return await _shareUtility.GetDirectLink(share, new Uri(Request.GetEncodedUrl()));
            }


            //find all the save direcroty
            IEnumerable<System.IO.FileInfo> files = _shareUtility.GetFiles(share.Items);


            // The zone user id is read from the request items. It is expected to have been stored
            // there by the authorization step, because PerformZuidLookup is set on this action.
            string zone_user_id = this.HttpContext.Items[nameof(Constants.HttpContextItems.CIFSConnector_ZoneUserId)] as string;
            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, zone_user_id);
            Utils.UpdateSupportedCultures(sfClient, this.HttpContext.Request.Headers["Accept-Language"]);


            //bind the file with basic share meta data such as owner/email/expiration/notification
            share = await _shareUtility.CreateEmptyShareAsync(sfClient, share, notify, files);

            if (share == null) throw new ODataException(System.Net.HttpStatusCode.InternalServerError, "Failed to create Share.");

            // The identity is captured now because the background work item runs after the request
            // has ended. HttpContext must not be read from inside the work item.
            var httpIdentity = this.HttpContext.User.Identity;

            // Uploads the files in the share to the MeldaRix storage in the background.
            var task = new BackgroundTask
            {
                WorkItem = async (taskCt) =>
                {
                    // The work item gets the host's stopping token, not the request's ct. The
                    // upload therefore continues after the response is sent and is cancelled only
                    // when the service shuts down.
                    await _shareUtility.CopyToMeldaRixAsync(taskCt, sfClient, share, files, httpIdentity);
                },
                WorkItemId = Guid.NewGuid().ToString()
            };

            // This can wait while the bounded queue is full, which delays the response. The wait
            // is not cancelled by ct.
            await _taskQueue.QueueBackgroundWorkItemAsync(task);
            _logger.LogInformation($"Put background task '{task.WorkItemId}' to queue for share '{share.Id}|{share.AliasID}'");

            return share;
        }

        /// <summary>
        /// This works like Create, but the share is built from ShareSendParams. The same parameters
        /// are passed on to the background copy.
        /// </summary>
        [CifsAuthorize(AuthenticationSchemes = "Cookie", PerformZuidLookup = true), Route("~/v3/Shares/Send"), HttpPost]
        public async Task<Share> CreateSend(ShareSendParams shareSendParams, CancellationToken ct = default(CancellationToken))
        {
            _logger.LogDebug("Entering Shares/Send");

            if (shareSendParams == null) throw new ODataException(System.Net.HttpStatusCode.BadRequest, $"Invalid Argument Share.parameters");

            //find all the save direcroty
            IEnumerable<System.IO.FileInfo> files = _shareUtility.GetFiles(shareSendParams.Items);

            string zone_user_id = this.HttpContext.Items[nameof(Constants.HttpContextItems.CIFSConnector_ZoneUserId)] as string;
            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, zone_user_id);
            Utils.UpdateSupportedCultures(sfClient, this.HttpContext.Request.Headers["Accept-Language"]);

            //bind the file with basic share meta data such as owner/email/expiration/notification
            var share = await _shareUtility.CreateEmptyShareAsync(sfClient, shareSendParams, files);
            if (share == null) throw new ODataException(System.Net.HttpStatusCode.InternalServerError, "Failed to create Share.");

            // The identity is captured for the same reason as in Create: the copy runs after the
            // request has ended.
            var httpIdentity = this.HttpContext.User.Identity;

            // Uploads the files in the share to the MeldaRix storage in the background.
            var task = new BackgroundTask
            {
                WorkItem = async (taskCt) =>
                {
                    // sfClient, share, files and the identity are captured by the closure. They
                    // must stay usable until the queued item runs.
                    await _shareUtility.CopyToMeldaRixAsync(taskCt, sfClient, share, files, httpIdentity, shareSendParams);
                },
                WorkItemId = Guid.NewGuid().ToString()
            };

            await _taskQueue.QueueBackgroundWorkItemAsync(task);
            _logger.LogInformation($"Put background task '{task.WorkItemId}' for share '{share.Id}|{share.AliasID}'");

            return share;
        }
    }
}
