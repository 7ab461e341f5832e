/*
 * Queues a file for deletion by building one queue item that holds the file's absolute path under
 * primary storage and sending that item to every delete queue returned by the queue service. The
 * delete queue list is fetched on first use and cached. A request's response counts as failed only
 * when it parses and carries an error flag. The first failure stops the loop and returns false, so
 * queues earlier in the list keep the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace MeldaRix.StorageCenter.FileDeleteService.Services
{
    public class QueueOperations(ILogger<QueueOperations> logger) : IQueueOperations
    {
        private readonly ILogger<QueueOperations> _logger = logger;
        /// <summary>
        /// Cached delete queues. A null or empty list counts as not fetched, so each call retries
        /// the fetch until the service returns at least one queue.
        /// </summary>
        private List<Queue>? _queueList;

        public bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath)
        {
            List<Queue>? queueList = FetchDeleteQueueList();

            if (queueList == null || queueList.Count == 0)
            {
                _logger.LogError($"QueueOperations::AddItemToDeleteQueue - Could not fetch delete queue list. " +
                    $"Therefore, could not add queue item with insertDate: {insertDate}, " +
                    $"primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                return false;
            }

            // Replaces the first two characters of the GUID string with "fi", so the id keeps the
            // 36-character GUID length.
            string guid = "fi" + Guid.NewGuid().ToString().Substring(2);

            SFQItem qItem = new SFQItem(guid, "delete", insertDate.ToString(),
                "None", "None", string.Empty,
                string.Empty, "0", string.Empty, "None", "1");

            // Delete from Primary Storage
            string absolutePath = Path.Combine(primaryStorageBasePath, relativePath);
            qItem.AddToItemBlob("filepath", absolutePath);

            // Add the item to every delete queue
            foreach (Queue q in queueList)
            {
                // The same item object, with the same id, is sent to each queue in turn.
                string response = QueueSvcHelpers.sendQSvcRequest("createQItem", q.id, qItem, null, null, 0);
                if (ErrorInResponse(response))
                {
                    _logger.LogError($"QueueOperations::AddItemToDeleteQueue - Error creating item in queue {q.id} " +
                        $"with insertDate: {insertDate}, " +
                        $"primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                    return false;
                }
            }

            return true;
        }

        private List<Queue>? FetchDeleteQueueList()
        {
            // Fetch it only if not already set
            if (_queueList != null && _queueList.Count > 0)
            {
                return _queueList;
            }

            string response = QueueSvcHelpers.sendQSvcRequest("getqueue", null, null, null, null, 0);

            // The "as" cast yields null for any result that is not a List<Queue>. A null result is
            // not cached, so the next call fetches again.
            _queueList = QueueSvcHelpers.GetValuesFromJSON(response, "getqueues",
                "delete", out string? errorResponse) as List<Queue>;

            _logger.LogInformation($"QueueOperations::UpdateDeleteQueue - QueueSDK:getqueues(delete): " +
                $"_queueList.Count={_queueList?.Count}, errorResponse={errorResponse}");

            return _queueList;
        }

        private bool ErrorInResponse(string response)
        {
            // An empty or whitespace response counts as success.
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                var responseObj = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(response);
                // If deserialization returns null, dereferencing it throws, and the catch below
                // treats that response as success.
                return responseObj!.Error;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"ErrorInResponse response: {response}");
                return false;
            }
        }
    }
}
