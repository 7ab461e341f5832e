/*
 * Builds analytics events for file operations done through the connector and sends them to the
 * event pipeline in the background. Each public Publish method first resolves the caller's user id
 * from the client's ZoneAuthentication and makes sure an account id for that user is cached. It
 * then fills an event object from the Item and the extra arguments, and puts the event on a static
 * queue together with the client. A single instance, held in a static field, runs a loop on the
 * thread pool that waits on an AutoResetEvent, drains the queue one event at a time and posts each
 * event through its client. Publish calls therefore finish when the event is queued, not when it
 * is delivered, and send failures are logged, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Api.Shared.Utils;
using MeldaRix.StorageCenter.Web.Shared;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class ConnectorEventPublisher
  {
    /// <summary>
    /// Backing field for MeldaRixClientUtility; it stays null until the getter first runs or a
    /// value is set.
    /// </summary>
    private IMeldaRixClientUtility _meldaRixClientUtility;

    public IMeldaRixClientUtility MeldaRixClientUtility
    {
      get
      {
        // Creates a default MeldaRixClientUtility on first read and keeps it; a value assigned
        // through the setter beforehand is used instead. It is read only when an sfUser is passed,
        // to fill EventUserTypes.
        return this._meldaRixClientUtility ?? (this._meldaRixClientUtility = (IMeldaRixClientUtility) new MeldaRixClientUtility());
      }
      set
      {
        this._meldaRixClientUtility = value;
      }
    }

    /// <summary>
    /// Returns the one instance kept in eventProcessor; the constructor is private, so this is the
    /// only way to reach the Publish methods.
    /// </summary>
    public static ConnectorEventPublisher GetEventPublisherInstance()
    {
      return ConnectorEventPublisher.eventProcessor;
    }

    /// <summary>
    /// Wakes the consumer loop. As an AutoResetEvent it releases one WaitOne and then resets
    /// itself. A Set made while nobody waits stays signaled until the next WaitOne, so an event
    /// queued between the loop's Count check and its WaitOne is not missed.
    /// </summary>
    private EventWaitHandle handle = new AutoResetEvent(false);
    private readonly ILogger<ConnectorEventPublisher> _logger = new SzcLogger<ConnectorEventPublisher>();

    /// <summary>
    /// Runs once, for eventProcessor. It starts DequeueEventAsync on the thread pool and does not
    /// await or keep the returned task, so the loop runs for the rest of the process.
    /// </summary>
    private ConnectorEventPublisher()
    {
      Task.Run(new Func<Task>(this.DequeueEventAsync));
    }

    private string GetMetadataUrl(Item item, string addToUrl)
    {
      if (item.url == (Uri) null)
        return "";
      string str = item.url.ToString();
      if (!str.EndsWith("/"))
        str += "/";
      string metadataUrl = str + addToUrl;
      return metadataUrl;
    }

    /// <summary>
    /// Hands an event to the background loop; the queue is static and concurrent, so any request
    /// thread may call this.
    /// </summary>
    private void EnqueueEvent(ConnectorEventDetails connectorEventDetails)
    {
      ConnectorEventPublisher.connectorEventDetailsQueue.Enqueue(connectorEventDetails);
      // Set comes after Enqueue, so when the loop wakes the item is already there. Several Sets
      // made before the loop runs collapse into one signal, which is enough because the loop keeps
      // dequeuing until Count is 0.
      this.handle.Set();
    }

    /// <summary>
    /// Consumer loop that never returns. It blocks a thread-pool thread in WaitOne only when the
    /// queue looks empty. Otherwise it takes items in FIFO order and awaits each PublishEvent
    /// before the next, so this loop has at most one event in flight.
    /// </summary>
    public async Task DequeueEventAsync()
    {
      while (true)
      {
        if (ConnectorEventPublisher.connectorEventDetailsQueue.Count == 0)
          this.handle.WaitOne();
        ConnectorEventDetails result;
        // TryDequeue can still fail if the queue was emptied after the Count check; the loop then
        // goes back to the check and waits again.
        if (!ConnectorEventPublisher.connectorEventDetailsQueue.TryDequeue(out result))
          continue;
        // PublishEvent catches its own exceptions, so one failed send does not end the loop.
        await this.PublishEvent(result);
      }
    }

    /// <summary>
    /// Returns the UserId of the client's ZoneAuthentication. It returns null when client is null,
    /// and null or empty when the client has no id. As a side effect it makes sure
    /// userAccountDictionary holds an account id for that user, which every Publish method reads
    /// right after this call.
    /// </summary>
    private async Task<string> GetUserForEventPublishingAsync(IInternalMeldaRixClient client)
    {
      string userForEventPublishingAsync;
      if (client == null)
      {
        userForEventPublishingAsync = (string) null;
      }
      else
      {
        // The cast uses as, so a client authenticated some other way yields a null key instead of
        // throwing.
        string key = (((IMeldaRixClient) client).CustomAuthentication as ZoneAuthentication)?.UserId;
        // A null or empty key is returned at once, before any account lookup; every caller treats
        // both as failure and logs an error.
        if (string.IsNullOrEmpty(key))
          return key;
        string orAdd;
        // On a cache miss the account is fetched from the API with this client; later calls for
        // the same user id skip the network.
        if (!ConnectorEventPublisher.userAccountDictionary.TryGetValue(key, out orAdd))
        {
          // Exceptions from this request are not caught here. They reach the caller of the Publish
          // method before anything is queued.
          MeldaRix.Api.Client.Models.Account account = await ((IAccountsEntity) client.Accounts).Get((string) null, false).ExecuteAsync();
          orAdd = account.Id;
          // GetOrAdd is used, not an indexer write: if another thread stored an id for the same
          // key first, that value is kept and this one is dropped. Entries are never removed.
          ConnectorEventPublisher.userAccountDictionary.GetOrAdd(key, orAdd);
        }
        // The user id, not the account id, is returned; the caller reads the account id back from
        // the dictionary.
        userForEventPublishingAsync = key;
      }
      return userForEventPublishingAsync;
    }

    /// <summary>
    /// Queues an Upload event. The returned Task completes after the user and account lookup and
    /// the enqueue, not after delivery. item must not be null, because item.FileName is read before
    /// any null-conditional access. fileSize and hash come from the caller, while FileSizeBytes
    /// comes from the item.
    /// </summary>
    public async Task PublishConnectorFileUploadEvent(Item item, string connectorType, long fileSize, string hash, IInternalMeldaRixClient client, User sfUser = null)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        // Normally true, since GetUserForEventPublishingAsync has just stored the entry; if not, a
        // warning is logged and nothing is queued.
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileUploadEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileUploadEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileUploadEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUploadEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileUploadEvent eventPublisher = connectorEvent;
          // item is already known to be non-null here, so this check only skips ParentId when the
          // item has no Parent.
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          // Path.GetExtension keeps the dot: "report.pdf" gives ".pdf", a name without a dot gives
          // an empty string and a null name gives null.
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSize = new long?(fileSize);
          eventPublisher.Hash = hash;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.EventUserEmail = sfUser?.Email;
          // User types are computed only when an sfUser is passed; otherwise both user fields stay
          // null.
          eventPublisher.EventUserTypes = sfUser != null ? this.MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null;
          eventPublisher.OperationName = "Upload";
          // The client IP is read now, on the calling thread, and stored with the event, because
          // PublishEvent later runs on the loop's thread and uses this stored value. The client is
          // also stored and used later to send, so it must stay usable until the event goes out.
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client,
            ClientIPAddress = SharedUtils.GetClientIpAddress()
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no upload event logged");
      }
    }

    /// <summary>
    /// Queues a Copy event. Unlike the upload event it carries the item's ZoneId. It has no file
    /// size, hash, user email or client IP, so ClientInfo.ClientIp is null when sent.
    /// </summary>
    public async Task PublishConnectorFileCopyEvent(Item item, string connectorType, IInternalMeldaRixClient client)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileCopyEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileCopyEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileCopyEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileCopyEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileCopyEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          if (item?.Zone != null)
            eventPublisher.ZoneId = item.Zone?.Id;
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.OperationName = "Copy";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no generic event logged");
      }
    }

    /// <summary>
    /// Queues a Delete event with the same fields as an upload apart from FileSize and Hash. The
    /// caller's IP and the optional sfUser details are included.
    /// </summary>
    public async Task PublishConnectorDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileDeleteEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileDeleteEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileDeleteEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDeleteEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileDeleteEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.EventUserEmail = sfUser?.Email;
          eventPublisher.EventUserTypes = sfUser != null ? this.MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null;
          eventPublisher.OperationName = "Delete";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client,
            ClientIPAddress = SharedUtils.GetClientIpAddress()
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Queues an Update event. oldStreamId is copied into OldStreamId next to the item's current
    /// StreamID, and the file name also fills Description.
    /// </summary>
    public async Task PublishConnectorUpdateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string oldStreamId, User sfUser = null)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileUpdateEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileUpdateEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileUpdateEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUpdateEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileUpdateEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.Description = fileName;
          eventPublisher.OldStreamId = oldStreamId;
          eventPublisher.EventUserEmail = sfUser?.Email;
          eventPublisher.EventUserTypes = sfUser != null ? this.MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null;
          eventPublisher.OperationName = "Update";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client,
            ClientIPAddress = SharedUtils.GetClientIpAddress()
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Queues a DirectShare event; like Copy, it carries no user email, user types or client IP.
    /// </summary>
    public async Task PublishConnectorDirectShareEvent(Item item, string connectorType, IInternalMeldaRixClient client)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileDirectShareEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileDirectShareEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileDirectShareEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDirectShareEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileDirectShareEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.OperationName = "DirectShare";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Queues a Download event. startTime and endTime are stored as given, and BytesDownloaded is
    /// set to the item's full FileSizeBytes rather than to a measured count.
    /// </summary>
    public async Task PublishConnectorFileDownloadEvent(Item item, DateTime startTime, DateTime endTime, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileDownloadEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileDownloadEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileDownloadEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDownloadEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileDownloadEvent eventPublisher = connectorEvent;
          eventPublisher.BytesDownloaded = item.FileSizeBytes;
          // The implicit DateTime to DateTimeOffset conversion uses offset zero for a Utc value
          // and the machine's local offset for a Local or Unspecified value, so the stored instant
          // depends on each argument's Kind.
          eventPublisher.StartTime = (DateTimeOffset) startTime;
          eventPublisher.EndTime = (DateTimeOffset) endTime;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.EventUserEmail = sfUser?.Email;
          eventPublisher.EventUserTypes = sfUser != null ? this.MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null;
          eventPublisher.OperationName = "Download";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client,
            ClientIPAddress = SharedUtils.GetClientIpAddress()
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no download event logged");
      }
    }

    /// <summary>
    /// Queues a LockCreate event; lockedBy is stored as LockOwnerId, and no user email or client IP
    /// is attached.
    /// </summary>
    public async Task PublishConnectorLockCreateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileLockCreateEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileLockCreateEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileLockCreateEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockCreateEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileLockCreateEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.LockOwnerId = lockedBy;
          eventPublisher.OperationName = "LockCreate";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Queues a LockDelete event with the common file fields only; no user email, user types or
    /// client IP are attached.
    /// </summary>
    public async Task PublishConnectorLockDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileLockDeleteEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileLockDeleteEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileLockDeleteEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDeleteEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileLockDeleteEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.OperationName = "LockDelete";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Queues a LockDiscard event, built the same way as LockDelete apart from the event type and
    /// OperationName.
    /// </summary>
    public async Task PublishConnectorLockDiscardEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
    {
      string userId = await this.GetUserForEventPublishingAsync(client);
      if (string.IsNullOrEmpty(userId))
      {
        ((ILogger) this._logger).LogError("Invalid or Null User Id. Unable to create an event");
      }
      else
      {
        string accountId;
        if (ConnectorEventPublisher.userAccountDictionary.TryGetValue(userId, out accountId))
        {
          string fileName = item.FileName;
          ConnectorFileLockDiscardEvent connectorEvent = new MeldaRix.Api.Client.Models.ConnectorFileLockDiscardEvent()
          {
            __type = "MeldaRix.Api.Models.ConnectorFileLockDiscardEvent",
            ResourceType = "File",
            MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDiscardEvent"),
            ConnectorType = connectorType,
            AccountId = accountId,
            UserId = userId
          };
          connectorEvent.FileId = item.Id;
          ConnectorFileLockDiscardEvent eventPublisher = connectorEvent;
          if (item?.Parent != null)
            eventPublisher.ParentId = item.Parent?.Id;
          if (item.url != (Uri) null)
            eventPublisher.UrlPath = item.url.ToString();
          eventPublisher.FilePath = item.Path;
          eventPublisher.FileName = fileName;
          eventPublisher.FileExtension = Path.GetExtension(fileName);
          eventPublisher.StreamId = item.StreamID;
          eventPublisher.FileSizeBytes = item.FileSizeBytes;
          eventPublisher.CreationDate = item.CreationDate;
          eventPublisher.OperationName = "LockDiscard";
          ConnectorEventDetails connectorEventDetails = new ConnectorEventDetails()
          {
            ConnectorEvent = eventPublisher,
            ZoneAuthClient = client
          };
          this.EnqueueEvent(connectorEventDetails);
        }
        else
          ((ILogger) this._logger).LogWarning("Unable to get account id, no delete event logged");
      }
    }

    /// <summary>
    /// Runs only on the consumer loop. It stamps the fixed component, product and server names and
    /// the client info onto the queued event, then posts the event through the client stored with
    /// it. Any exception, whether from reading the host or from the request, is logged and
    /// swallowed so the loop keeps going; the event is not retried or requeued.
    /// </summary>
    private async Task PublishEvent(ConnectorEventDetails connectorEventDetails)
    {
      ConnectorEvent eventPublisher = connectorEventDetails.ConnectorEvent;
      IInternalMeldaRixClient client = connectorEventDetails.ZoneAuthClient;
      try
      {
        eventPublisher.ComponentName = "Connector";
        eventPublisher.ProductName = "MeldaRix";
        eventPublisher.ServerName = "Obrotro-SZC";
        // ControlPlane is the host with everything up to and including the first dot removed, e.g.
        // "acme.meldarix.com" gives "meldarix.com". A host with no dot gives IndexOf -1, so
        // Substring(0) keeps the whole host.
        eventPublisher.ClientInfo = new MeldaRix.Api.Client.Models.EventClientInfo()
        {
          ControlPlane = ((IMeldaRixClient) client).BaseUri.Host.Substring(((IMeldaRixClient) client).BaseUri.Host.IndexOf(".") + 1),
          Os = Environment.OSVersion.ToString(),
          ClientIp = connectorEventDetails.ClientIPAddress
        };
        // Awaited, so the loop takes no further item until this request finishes or fails.
        await client.EventPipeline.PublishEvent(eventPublisher).ExecuteAsync().ConfigureAwait(false);
      }
      catch (Exception ex1)
      {
        ((ILogger) this._logger).LogError(ex1, "Event connector 'Publish Event' error");
      }
    }

    /// <summary>
    /// Static, so all events share one queue. It is declared before eventProcessor, and static
    /// initializers run in textual order, so the queue exists before the constructor starts the
    /// loop.
    /// </summary>
    private static ConcurrentQueue<ConnectorEventDetails> connectorEventDetailsQueue = new ConcurrentQueue<ConnectorEventDetails>();
    /// <summary>
    /// Per-process cache from ZoneAuthentication user id to account id, shared by all clients; it
    /// is filled only by GetUserForEventPublishingAsync.
    /// </summary>
    private static ConcurrentDictionary<string, string> userAccountDictionary = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// The only instance; creating it during static initialization starts the consumer loop.
    /// </summary>
    private static readonly ConnectorEventPublisher eventProcessor = new ConnectorEventPublisher();
  }
}
