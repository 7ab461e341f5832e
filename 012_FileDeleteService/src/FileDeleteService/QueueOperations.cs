/*
 * Queues a file for deletion on every delete queue known to the queue service.
 * AddItemToDeleteQueue first gets the list of delete queues from FetchDeleteQueueList, which keeps
 * a non-empty list in the queueList field for later calls. It then builds one delete item carrying
 * the full file path and sends it to each queue in turn. Each reply is checked with
 * ErrorInResponse.
 */
namespace FileDeleteService
{
    using System.Collections.Generic;
    using System.IO;
    using MeldaRix.Libraries.Common;
    using MeldaRix.Libraries.Common.Models;
    using MeldaRix.Libraries.StorageCenter;
    using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

    public class QueueOperations : IQueueOperations
    {
        private List<Queue> queueList;

        public bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath)
        {
            // With no delete queues there is nowhere to send the item, so the call logs and fails
            // without contacting any queue.
            List<Queue> deleteQueueList = FetchDeleteQueueList();
            if (deleteQueueList == null || deleteQueueList.Count == 0)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, "QueueOperations::AddItemToDeleteQueue - Could not fetch delete queue list. " +
                    string.Format("Therefore, could not add queue item with insertDate: {0}, primaryStorageBasePath: {1}, relativePath: {2}", insertDate, primaryStorageBasePath, relativePath));
                return false;
            }

            // The item id is "fi" followed by the GUID string with its first two characters
            // dropped. The insert date is stored as its decimal string.
            SFQItem purgeItem = new SFQItem("fi" + System.Guid.NewGuid().ToString().Substring(2),
                "delete",
                insertDate.ToString(),
                "None",
                "None",
                string.Empty,
                string.Empty,
                "0",
                string.Empty,
                "None",
                "1");

            string filePath = Path.Combine(primaryStorageBasePath, relativePath);
            purgeItem.AddToItemBlob("filepath", filePath);
            // The same item object is sent to each queue. The first failure returns false, and
            // items already created in earlier queues stay there.
            foreach (Queue singleQueue in deleteQueueList)
            {
                string response = QueueSvcHelpers.sendQSvcRequest("createQItem", singleQueue.id, purgeItem, null, null, 0);

                if (ErrorInResponse(response))
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, "QueueOperations::AddItemToDeleteQueue - Error creating item in queue "
                        + singleQueue.id + " " + string.Format("with insertDate: {0}, primaryStorageBasePath: {1}, relativePath: {2}", insertDate, primaryStorageBasePath, relativePath));
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Return a list of delete queues to add to.
        /// The list is fetched only once per run.
        /// </summary>
        private List<Queue> FetchDeleteQueueList()
        {
            // Only a non-empty list is reused. A null or empty result is fetched again on the next
            // call.
            if (this.queueList != null && this.queueList.Count > 0)
            {
                return this.queueList;
            }

            // Using the DeleteQueues, add entries to the file vault
            string queueResponse = QueueSvcHelpers.sendQSvcRequest("getqueue", null, null, null, null, 0);

            // Get the json from it
            string errResponse;
            // The "as" cast yields null if the parsed value is not a List<Queue>. The caller
            // treats that as having no queues.
            this.queueList = QueueSvcHelpers.GetValuesFromJSON(queueResponse, "getqueues", "delete", out errResponse) as List<Queue>;
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational, "QueueOperations::UpdateDeleteQueue - QueueSDK:getqueues(delete): " +
                string.Format("queueList.Count={0}, errorResponse={1}", this.queueList?.Count, errResponse));

            return this.queueList;
        }

        private static bool ErrorInResponse(string response)
        {
            // A blank reply counts as success, not as an error.
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                return SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(response).Error;
            }
            catch (System.Exception e)
            {
                // A reply that cannot be parsed is logged and also counts as success, so the
                // caller keeps going.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Error, string.Format("QueueOperations::ErrorInResponse response: {0}, Exception: {1}", response, e));
                return false;
            }
        }
    }
}
