/*
 * Exposes two POST endpoints that create a share at once and leave the file copying to a
 * background queue. Both reject a null body with 400. Both resolve a client for the zone user id
 * found in HttpContext.Items, apply the request's Accept-Language to it, create an empty share,
 * and throw 500 if that returns null. Each then builds a fresh WindowsIdentity from the caller's
 * token and wraps the copy call in a BackgroundTask that carries that identity. The task is
 * enqueued and the share is returned before the copy runs.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Background;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    /// <summary>
    /// Controller for handling share creation and sending operations.
    /// </summary>
    [ApiController]
    public class SharesController : ControllerBase
    {
        private readonly IShareUtility _shareUtility;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly ILogger<SharesController> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SharesController"/> class.
        /// </summary>
        public SharesController(
            IShareUtility shareUtility,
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
        /// Creates a new share from the provided parameters.
        /// </summary>
        [CifsAuthorize(AuthenticationSchemes = "Cookie", PerformZuidLookup = true)]
        [Route("~/v3/Shares")]
        [HttpPost]
        public async Task<Share> Create(Share share, [FromQuery] bool notify = false, [FromQuery] bool direct = false, CancellationToken ct = default)
        {
            _logger.LogDebug("Entering Shares/Create");

            if (share == null)
            {
                throw new ODataException(
                    System.Net.HttpStatusCode.BadRequest,
                    "Invalid Argument Share.",
                    null,
                    default(ExceptionReason));
            }

            // With direct=true the result comes only from GetDirectLink, using the share and the
            // full encoded request URL. Client lookup, the notify flag and background work are all
            // skipped.
            if (direct)
            {
                return await _shareUtility.GetDirectLink(share, new Uri(HttpContext.Request.GetEncodedUrl()));
            }

            // The file list is resolved once from share.Items and reused both for creating the
            // share and for the background copy.
            var files = _shareUtility.GetFiles(share.Items);

            // This is null if the key is absent or holds a non-string, and that null goes to the
            // factory unchanged.
            var zoneUserId = HttpContext.Items["CIFSConnector_ZoneUserId"] as string;

            StringValues languageHeader;

            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, zoneUserId);
            // When the header is missing, TryGetValue leaves languageHeader empty, and that empty
            // value is what UpdateSupportedCultures receives.
            HttpContext.Request.Headers.TryGetValue("Accept-Language", out languageHeader);
            Utils.UpdateSupportedCultures(sfClient, languageHeader);

            // The share variable is replaced here, so both the returned object and the one
            // captured by the background lambda are the created share, not the posted body.
            share = await _shareUtility.CreateEmptyShareAsync(sfClient, share, notify, files);

            if (share == null)
            {
                throw new ODataException(
                    System.Net.HttpStatusCode.InternalServerError,
                    "Failed to create Share.",
                    null,
                    default(ExceptionReason));
            }

            // This runs after the share has been created, so a 401 thrown from CreateJobIdentity
            // leaves an existing share with no copy queued.
            var identity = CreateJobIdentity();
            var task = new BackgroundTask
            {
                WorkItem = async x =>
                {
                    await _shareUtility.CopyToMeldaRixAsync(x, sfClient, share, files, identity);
                },
                WorkItemId = Guid.NewGuid().ToString(),
                OwnedResource = identity
            };
            // If enqueueing throws, QueueAsync disposes the identity; on success the identity
            // stays alive for the lambda and OwnedResource.
            await QueueAsync(task, identity);

            _logger.LogInformation($"Put background task '{task.WorkItemId}' to queue for share '{share.Id}|{share.AliasID}'");

            return share;
        }

        /// <summary>
        /// Creates a new sent share from the provided parameters.
        /// </summary>
        [CifsAuthorize(AuthenticationSchemes = "Cookie", PerformZuidLookup = true)]
        [Route("~/v3/Shares/Send")]
        [HttpPost]
        public async Task<Share> CreateSend(ShareSendParams shareSendParams, CancellationToken ct = default)
        {
            _logger.LogDebug("Entering Shares/Send");

            if (shareSendParams == null)
            {
                throw new ODataException(
                    System.Net.HttpStatusCode.BadRequest,
                    "Invalid Argument Share.parameters",
                    null,
                    default(ExceptionReason));
            }

            var files = _shareUtility.GetFiles(shareSendParams.Items);

            var zoneUserId = HttpContext.Items["CIFSConnector_ZoneUserId"] as string;

            StringValues languageHeader;

            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, zoneUserId);
            HttpContext.Request.Headers.TryGetValue("Accept-Language", out languageHeader);
            Utils.UpdateSupportedCultures(sfClient, languageHeader);

            var share = await _shareUtility.CreateEmptyShareAsync(sfClient, shareSendParams, files);

            if (share == null)
            {
                throw new ODataException(
                    System.Net.HttpStatusCode.InternalServerError,
                    "Failed to create Share.",
                    null,
                    default(ExceptionReason));
            }

            var identity = CreateJobIdentity();
            var task = new BackgroundTask
            {
                WorkItem = async ct =>
                {
                    // Same copy as in Create, except that shareSendParams is also passed through.
                    await _shareUtility.CopyToMeldaRixAsync(ct, sfClient, share, files, identity, shareSendParams);
                },
                WorkItemId = Guid.NewGuid().ToString(),
                OwnedResource = identity
            };
            await QueueAsync(task, identity);

            _logger.LogInformation($"Put background task '{task.WorkItemId}' for share '{share.Id}|{share.AliasID}'");

            return share;
        }

        /// <summary>
        /// Throws a 401 ODataException unless the request user is an authenticated WindowsIdentity.
        /// It then returns a separate WindowsIdentity object over that user's token and
        /// authentication type, which the background task holds and disposes apart from the
        /// request's own identity.
        /// </summary>
        private WindowsIdentity CreateJobIdentity()
        {
            if (HttpContext.User.Identity is not WindowsIdentity windowsIdentity || !windowsIdentity.IsAuthenticated)
            {
                throw new ODataException(
                    System.Net.HttpStatusCode.Unauthorized,
                    "Authenticated Windows identity required.",
                    null,
                    default(ExceptionReason));
            }

            return new WindowsIdentity(
                windowsIdentity.Token,
                windowsIdentity.AuthenticationType
                ?? throw new InvalidOperationException("Windows authentication type is unavailable."));
        }

        /// <summary>
        /// Disposes the identity only when QueueBackgroundWorkItemAsync throws, and then rethrows
        /// the original exception.
        /// </summary>
        private async Task QueueAsync(BackgroundTask task, WindowsIdentity identity)
        {
            try
            {
                await _taskQueue.QueueBackgroundWorkItemAsync(task);
            }
            catch
            {
                identity.Dispose();
                throw;
            }
        }
    }
}
