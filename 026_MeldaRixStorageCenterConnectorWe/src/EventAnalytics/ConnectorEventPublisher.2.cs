/*
 * Builds file-activity analytics events for connector operations and sends them to the service's
 * event pipeline in the background. Each public Publish method resolves the caller's user id from
 * the client's zone authentication, looks up or fetches the matching account id, fills an event
 * object from the item, and puts it on a shared static queue together with its client. One shared
 * instance, built by a static field initializer, starts a loop in its constructor that waits on an
 * auto-reset signal, drains the queue in order, and sends each event through the client it was
 * queued with. Publish callers therefore return once the event is queued, not once it is sent, and
 * send failures are only logged.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.StorageCenter.Web.Shared;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    /// <summary>
    /// The constructor is private, so the object returned by GetEventPublisherInstance is the only
    /// instance, and the only one whose constructor starts a queue consumer.
    /// </summary>
    public class ConnectorEventPublisher
    {
        /// <summary>
        /// Helper that builds EventUserTypes for events that carry a user. It is created on first
        /// read, and a value assigned before that read replaces the default.
        /// </summary>
        public IMeldaRixClientUtility MeldaRixClientUtility
        {
            get { return _meldaRixClientUtility ?? (_meldaRixClientUtility = new MeldaRixClientUtility()); }
            set { _meldaRixClientUtility = value; }
        }

        private IMeldaRixClientUtility _meldaRixClientUtility;

        /// <summary>
        /// Static, so every Publish call feeds the one consumer loop. The queue has no size limit,
        /// and events stay here in FIFO order until the loop sends them one at a time.
        /// </summary>
        private static ConcurrentQueue<ConnectorEventDetails> connectorEventDetailsQueue = new ConcurrentQueue<ConnectorEventDetails>();
        /// <summary>
        /// Maps user id to account id, filled by GetUserForEventPublishingAsync so the accounts
        /// call is made once per user id. This class adds entries and removes none.
        /// </summary>
        private static ConcurrentDictionary<string, string> userAccountDictionary = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// The shared instance. Building it runs the constructor, which starts the consumer loop.
        /// </summary>
        private static readonly ConnectorEventPublisher eventProcessor = new ConnectorEventPublisher();

        private readonly ILogger<ConnectorEventPublisher> _logger = new MeldaRix.Libraries.Logging.SzcLogger<ConnectorEventPublisher>();
        /// <summary>
        /// EnqueueEvent sets this handle, and the consumer's WaitOne consumes the signal, after
        /// which the handle resets itself. A Set made while the consumer is not waiting stays
        /// signaled, so the next WaitOne returns at once instead of missing the event.
        /// </summary>
        private EventWaitHandle handle = new AutoResetEvent(false);

        private ConnectorEventPublisher()
        {
            // The task is discarded, and the loop keeps running on a thread-pool thread, blocking
            // it in WaitOne while the queue is empty. Instance field initializers such as the
            // logger and the handle run before this body, so both exist when the loop starts.
            _ = Task.Run(() => DequeueEventAsync());
        }

        /// <summary>
        /// Returns the same static readonly object on every call.
        /// </summary>
        public static ConnectorEventPublisher GetEventPublisherInstance()
        {
            return eventProcessor;
        }

        /// <summary>
        /// Appends a metadata fragment to the item's URL and inserts a slash only when one is
        /// missing. Example: URL "base/item7" with addToUrl "$metadata#T" gives
        /// "base/item7/$metadata#T", and "base/item7/" gives the same result with no doubled slash.
        /// </summary>
        private string GetMetadataUrl(Item item, string addToUrl)
        {
            if (item.url == null)
            {
                // With no item URL, MetadataUrl becomes an empty string rather than a bare
                // fragment.
                return "";
            }

            string url = item.url.ToString();

            if (!url.EndsWith("/"))
            {
                url += "/";
            }

            url += addToUrl;

            return url;
        }

        /// <summary>
        /// Producer side. The event is queued before the signal, so when the consumer wakes the
        /// item is already there.
        /// </summary>
        private void EnqueueEvent(ConnectorEventDetails connectorEventDetails)
        {
            connectorEventDetailsQueue.Enqueue(connectorEventDetails);
            // Several Sets before the consumer wakes collapse into one signal. Nothing is lost,
            // because each wake drains the whole queue.
            handle.Set();
        }

        /// <summary>
        /// The consumer loop, started by the constructor; it does not return. Events are sent in
        /// FIFO order, and each send is awaited before the next, so one slow send delays every
        /// later event.
        /// </summary>
        public async Task DequeueEventAsync()
        {
            while (true)
            {
                // Waits only when the queue looks empty. If an item is added between this check
                // and WaitOne, its Set has already left the handle signaled, so the wait returns
                // immediately.
                if (connectorEventDetailsQueue.Count == 0)
                {
                    handle.WaitOne();
                }

                // Drains until the queue is empty, then goes back to the check and the wait.
                while (connectorEventDetailsQueue.TryDequeue(out ConnectorEventDetails connectorEventDetails))
                {
                    // PublishEvent catches its own exceptions, so a failed send does not end this
                    // loop.
                    await PublishEvent(connectorEventDetails).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns the user id from the client's zone authentication and, along the way, makes sure
        /// the cache holds an account id for that user. The account id is fetched from the accounts
        /// endpoint on the first call for that user. A null client, authentication of another type,
        /// or an empty user id yields null or empty, and the callers then log an error and queue
        /// nothing.
        /// </summary>
        private async Task<string> GetUserForEventPublishingAsync(IInternalMeldaRixClient client)
        {
            if (client == null)
                return null;

            string userId = (client.CustomAuthentication as ZoneAuthentication)?.UserId;
            if (string.IsNullOrEmpty(userId))
                return userId;
            if (!userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                // This remote call happens only on a cache miss. Its exceptions are not caught
                // here, so they leave the calling Publish method before anything is queued.
                accountId = (await client.Accounts.Get().ExecuteAsync()).Id;
                // If two callers fetch the same user at once, GetOrAdd keeps whichever value was
                // stored first and drops the other.
                userAccountDictionary.GetOrAdd(userId, accountId);
            }

            // Returns the user id, not the account id. Callers read the account id from the cache
            // just filled.
            return userId;
        }

        /// <summary>
        /// Upload event. It carries the caller's fileSize and hash alongside the item's own
        /// FileSizeBytes, and it adds the user's email and user types only when sfUser is given.
        /// </summary>
        public async Task PublishConnectorFileUploadEvent(Item item, string connectorType, long fileSize, string hash, IInternalMeldaRixClient client, User sfUser = null)
        {
            // On the first call for this user, this await includes the accounts request.
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            // Reads the account id cached by the call above.
            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileUploadEvent connectorEvent = new ConnectorFileUploadEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileUploadEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUploadEvent"),
                    OperationName = "Upload",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSize = fileSize,
                    Hash = hash,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,

                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null
                };

                // Parent and URL are optional on the item. When either is missing, the matching
                // event field is left unset.
                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                // The client IP is read here, when the event is built, and carried to the consumer
                // together with the client that will send the event.
                var connectorEventDetails = new ConnectorEventDetails()
                {
                    ConnectorEvent = connectorEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };

                // The method returns once the event is queued. The send happens later on the
                // consumer loop.
                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no upload event logged");
            }
        }

        /// <summary>
        /// Copy event. It has no user email, no user types and no client IP, and it is the only
        /// event here that records the item's zone.
        /// </summary>
        public async Task PublishConnectorFileCopyEvent(Item item, string connectorType, IInternalMeldaRixClient client)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileCopyEvent connectorEvent = new ConnectorFileCopyEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileCopyEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileCopyEvent"),
                    OperationName = "Copy",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                // ZoneId is set only when the item has a zone.
                if (item.Zone != null)
                {
                    connectorEvent.ZoneId = item.Zone.Id;
                }

                // ClientIPAddress is not set here, so PublishEvent copies whatever default the
                // details object holds into ClientInfo.ClientIp.
                var connectorEventDetails = new ConnectorEventDetails();
                connectorEventDetails.ConnectorEvent = connectorEvent;
                connectorEventDetails.ZoneAuthClient = client;

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no generic event logged");
            }
        }

        /// <summary>
        /// Delete event. It has the same fields as the upload event except the caller-supplied
        /// FileSize and Hash.
        /// </summary>
        public async Task PublishConnectorDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileDeleteEvent connectorEvent = new ConnectorFileDeleteEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDeleteEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDeleteEvent"),
                    OperationName = "Delete",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,

                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = connectorEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Update event. StreamId is the item's current stream, OldStreamId records the caller's
        /// previous stream id, and Description repeats the file name.
        /// </summary>
        public async Task PublishConnectorUpdateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string oldStreamId, User sfUser = null)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileUpdateEvent connectorEvent = new ConnectorFileUpdateEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileUpdateEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUpdateEvent"),
                    OperationName = "Update",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,

                    Description = itemName,
                    OldStreamId = oldStreamId,

                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = connectorEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Direct-share event. It has the same fields as the copy event except ZoneId, and it
        /// carries no user details or client IP.
        /// </summary>
        public async Task PublishConnectorDirectShareEvent(Item item, string connectorType, IInternalMeldaRixClient client)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileDirectShareEvent connectorEvent = new ConnectorFileDirectShareEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDirectShareEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDirectShareEvent"),
                    OperationName = "DirectShare",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails();
                connectorEventDetails.ConnectorEvent = connectorEvent;
                connectorEventDetails.ZoneAuthClient = client;

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Download event. StartTime and EndTime are the caller's timing, and BytesDownloaded is
        /// taken from the item's FileSizeBytes, so it reports the full file size rather than a
        /// count from the transfer.
        /// </summary>
        public async Task PublishConnectorFileDownloadEvent(Item item, DateTime startTime, DateTime endTime, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileDownloadEvent connectorEvent = new ConnectorFileDownloadEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDownloadEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDownloadEvent"),
                    OperationName = "Download",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    BytesDownloaded = item.FileSizeBytes,
                    StartTime = startTime,
                    EndTime = endTime,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,

                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = connectorEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no download event logged");
            }
        }

        /// <summary>
        /// Lock-create event. lockedBy becomes LockOwnerId, and like the other lock events it is
        /// queued without a client IP.
        /// </summary>
        public async Task PublishConnectorLockCreateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileLockCreateEvent connectorEvent = new ConnectorFileLockCreateEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockCreateEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockCreateEvent"),
                    OperationName = "LockCreate",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,

                    LockOwnerId = lockedBy
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails();
                connectorEventDetails.ConnectorEvent = connectorEvent;
                connectorEventDetails.ZoneAuthClient = client;

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Lock-delete event. It carries only the common file fields, with no user details or
        /// client IP.
        /// </summary>
        public async Task PublishConnectorLockDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileLockDeleteEvent connectorEvent = new ConnectorFileLockDeleteEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockDeleteEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDeleteEvent"),
                    OperationName = "LockDelete",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails();
                connectorEventDetails.ConnectorEvent = connectorEvent;
                connectorEventDetails.ZoneAuthClient = client;

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Lock-discard event. It has the same shape as the lock-delete event and differs only in
        /// type name and operation name.
        /// </summary>
        public async Task PublishConnectorLockDiscardEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            string userId = await GetUserForEventPublishingAsync(client);

            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }

            if (userAccountDictionary.TryGetValue(userId, out string accountId))
            {
                string itemName = item.FileName;
                ConnectorFileLockDiscardEvent connectorEvent = new ConnectorFileLockDiscardEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockDiscardEvent",   // _Must_ match the name of the SK event
                    MetadataUrl = GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDiscardEvent"),
                    OperationName = "LockDiscard",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userId,
                    ConnectorType = connectorType,

                    //ConnectorFilesEvent
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = itemName,
                    FileExtension = Path.GetExtension(itemName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate
                };

                if (item.Parent != null)
                {
                    connectorEvent.ParentId = item.Parent.Id;
                }

                if (item.url != null)
                {
                    connectorEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails();
                connectorEventDetails.ConnectorEvent = connectorEvent;
                connectorEventDetails.ZoneAuthClient = client;

                EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Runs on the consumer loop. It stamps the fixed component, product and server names and
        /// the client info onto the event, then sends the event through the client it was queued
        /// with.
        /// </summary>
        private async Task PublishEvent(ConnectorEventDetails connectorEventDetails)
        {
            var connectorEvent = connectorEventDetails.ConnectorEvent;
            var client = connectorEventDetails.ZoneAuthClient;
            try
            {
                connectorEvent.ComponentName = "Connector";
                connectorEvent.ProductName = "MeldaRix";
                connectorEvent.ServerName = "Obrotro-SZC";
                // ControlPlane is the host after its first dot. Example: host "alpha.beta.gamma"
                // gives "beta.gamma". A host with no dot gives IndexOf −1, then 0, so the whole
                // host is used.
                connectorEvent.ClientInfo = new EventClientInfo
                {
                    ControlPlane = client.BaseUri.Host.Substring(client.BaseUri.Host.IndexOf(".") + 1),  // This gives us controlplane area
                    Os = Environment.OSVersion.ToString(),
                    ClientIp = connectorEventDetails.ClientIPAddress
                };

                // Awaited, so sends go out strictly one after another.
                await client.EventPipeline.PublishEvent(connectorEvent).ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, including one while building ClientInfo, is logged, and the event
                // is dropped without retry. The loop then moves on to the next event.
                _logger.LogError(ex, "Event connector 'Publish Event' error");
            }
        }
    }
}
