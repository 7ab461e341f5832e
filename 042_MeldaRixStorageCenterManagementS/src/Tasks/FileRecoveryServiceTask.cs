/*
 * Reads the recovery queues from a queue service and reports each finished recovery to a remote
 * endpoint. Execute fetches the recovery queues, then fetches each queue's items and passes them
 * to ProcessQueueItem. A failed fetch at either level is logged and skipped. An item whose
 * "recovered" blob value is 1 or -1 gets a signed recoverycomplete URL. That URL is sent, and the
 * item is then deleted from its queue. Items with any other value stay queued.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace MeldaRix.StorageCenter.ManagementService.Tasks;

/// <summary>
///   Processes recovery queue items and notifies MeldaRix whether recovery is completed.
/// </summary>
public class FileRecoveryServiceTask : IServiceTask
{
  private readonly ILogger<FileRecoveryServiceTask> _logger;
  private readonly IUrlSigner _urlSigner;
  
  public FileRecoveryServiceTask(ILogger<FileRecoveryServiceTask> logger, IUrlSigner urlSigner)
  {
    _logger = logger;
    _urlSigner = urlSigner;
  }

  public Task Execute(CancellationToken ct)
  {
    using var _ = _logger.BeginScope(nameof(Execute));

    // The `as` cast gives null when the parsed result is not a List<Queue>, which sends control to
    // the error branch below.
    var queueVal = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getqueue"), "getqueues", "recovery", out var queueError) as List<Queue>;

    if (queueVal != null)
    {
      foreach (var mgmtQ in queueVal)
      {
        var queueItemVal = QueueSvcHelpers.GetValuesFromJSON(QueueSvcHelpers.sendQSvcRequest("getQItems", mgmtQ.id), "getQItems", null, out var queueItemError) as List<SFQItem>;
        if (queueItemVal != null)
        {
          ProcessQueueItem(mgmtQ.id, queueItemVal);
        }
        else
        {
          _logger.LogError($"Error processing Get QueueItems Response. Error: {queueItemError}");
        }
      }
    }
    else
    {
      _logger.LogError($"Error processing Get Queue Response. Error: {queueError}");
    }
    
    // All work above runs synchronously, so a completed task is returned and ct is never checked.
    return Task.CompletedTask;
  }

  private void ProcessQueueItem(string recoverQId, List<SFQItem> recoveryQItems)
  {
    using var _ = _logger.BeginScope(nameof(ProcessQueueItem));

    foreach (var qitem in recoveryQItems)
    {
      _logger.LogInformation("Processing item ID: " + qitem.QItemID);

      try
      {
        _logger.LogInformation("Item Blob " + string.Join("|", qitem.ItemBlob));

        // Int32.Parse throws on a missing or non-numeric value. The catch below logs it and moves
        // on to the next item without deleting this one.
        int result = Int32.Parse(qitem.GetFromItemBlob("recovered"));

        if (result is -1 or 1)
        {
          var subdomain = qitem.GetFromItemBlob("subdomain");
          var opId      = qitem.GetFromItemBlob("opid");
          var zoneId    = qitem.GetFromItemBlob("zoneid");

          var response = "SUCCESS";

          var recUrl = $"https://{subdomain}/rest/storagecenter.aspx?op=recoverycomplete&opid={opId}&" +
                       $"zoneid={zoneId}&fmt=json";

          // With recovered = -1, the URL ends in `&fmt=json&error=1` and the body sent is the
          // item's reason instead of "SUCCESS".
          if (result == -1)
          {
            recUrl += "&error=1";
            response = qitem.GetFromItemBlob("reason");
          }

          var zoneSecret = OnPremise.GetZoneSecret();

          // The hash covers the URL including any error=1, and the h parameter is appended
          // afterwards, so it is not part of the signed text.
          var hash = _urlSigner.CalculateHash(new Uri(recUrl), zoneSecret);

          recUrl = recUrl + "&h=" + Uri.EscapeDataString(hash);

          _logger.LogInformation("Calling " + recUrl);

          var returnVal = OnPremise.SendRequest(recUrl, response);

          _logger.LogDebug("Response = " + returnVal);

          _logger.LogDebug("Trying to remove QItem ID " + qitem.QItemID);

          // The delete happens only after SendRequest returns. If signing or sending throws, the
          // item stays in the queue.
          QueueSvcHelpers.sendQSvcRequest("deleteQItem", recoverQId, qitem);
        }
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Item processing error");
      }
    }
  }
}
