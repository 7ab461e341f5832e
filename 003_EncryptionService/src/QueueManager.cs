/*
 * Wraps the queue-service request helpers so that a service process can read, lock, insert, update
 * and delete items in one queue and create named queues. Every call goes through the injected
 * helper wrapper with the queue id given at construction, so tests can swap in a fake. A caller
 * reads a batch with GetQueueItems and claims an item with LockQueueItem. LockQueueItem writes the
 * item, then reads it back and keeps it only while this server's id is on it and its retry time
 * has not passed. The insert and update paths treat an empty reply or an error flag in the parsed
 * reply as failure.
 */
using EncryptionService.Wrappers;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EncryptionService.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;

namespace EncryptionService
{
    /// <summary>
    /// Wrapper class for Queue Helpers to mock and test(Mockable)
    /// </summary>
    public class QueueManager : IQueueManager
    {
        #region variables
        /// <summary>
        /// Server id for lock server
        /// </summary>
        private readonly string _lockServerId;
        /// <summary>
        /// Queue Id
        /// </summary>
        private readonly string _queueId;

        /// <summary>
        /// Wrapper class for Queue Helpers to mock and test(Mockable)
        /// </summary>
        private readonly IQueueSvcHelpersWrapper _queueSvcHelpersWrapper;
        #endregion

        #region constructor
        /// <summary>
        /// No argument is null-checked. lockServerId is later matched against the LockServerID read
        /// back from the queue, and queueId goes out as the param of every request.
        /// </summary>
        public QueueManager(IQueueSvcHelpersWrapper queueSvcHelpersWrapper, string lockServerId, string queueId)
        {
            _lockServerId = lockServerId;
            _queueId = queueId;
            _queueSvcHelpersWrapper = queueSvcHelpersWrapper;
        }
        #endregion

        #region members
        /// <summary>
        /// Retrieve items from the specified queue
        /// </summary>
        /// <param name="batchSize">Number of items to get from the queue</param>
        /// <returns></returns>
        public List<QueueItem> GetQueueItems(int batchSize)
        {
            // Stays null unless the parsed reply is a list, so callers must tell null (failed
            // request) from an empty list (no items).
            List<QueueItem> retval = null;
            // batchSize is sent as the topNumber argument, the upper bound on how many items the
            // service returns.
            var sbResp = _queueSvcHelpersWrapper.sendQSvcRequest("getQItems", _queueId, null, null, null,
                batchSize);
            string results;
            // Only a List<SFQItem> counts as success; null or any other result type, such as an
            // error, falls to the else branch.
            if (_queueSvcHelpersWrapper.GetValuesFromJSON(sbResp, "getQItems", null, out results) is List<SFQItem> items)
            {
                retval = new List<QueueItem>();
                foreach (var item in items)
                {
                    // Each raw SFQItem is converted to the service's own QueueItem model, in the
                    // order the service returned them.
                    retval.Add(new QueueItem(item));
                }
            }
            else
            {
                LogManager.WriteLog(LogLevel.INFO,
                    global::MeldaRix.Libraries.StorageCenter.LogMessageType.Exception,
                    "Failed to get queue items, queueid: " + _queueId);
                // The second log line is written only when the parser produced error text through
                // its out parameter.
                if(!String.IsNullOrEmpty(results))
                {
                    LogManager.WriteLog(LogLevel.INFO,
                        global::MeldaRix.Libraries.StorageCenter.LogMessageType.Exception,
                        "Error: " + results);
                }
            }

            return retval;
        }


        /// <summary>
        /// Lock the queue item by updating it and checking that this server holds the lock
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool LockQueueItem(SFQItem item)
        {
            var itemGranted = true;
            // Writes the caller's item values to the queue. An empty reply ends the attempt as not
            // granted, with no read-back. This call sits outside the try, so an exception here
            // goes to the caller.
            var resultStr = _queueSvcHelpersWrapper.sendQSvcRequest("updateQItem", _queueId, item, null, null, 0);
            if (String.IsNullOrEmpty(resultStr))
            {
                itemGranted = false;
            }
            // get the item from the queue to determine if we've been granted the lock.
            if (itemGranted)
            {
                try
                {
                    var lockObtained = false;
                    // Reads the item back, because only the stored copy shows which server's
                    // update won.
                    var sbResp = _queueSvcHelpersWrapper.sendQSvcRequest("getQItem", _queueId, item, null, null, 0);
                    if (_queueSvcHelpersWrapper.GetValuesFromJSON(sbResp, "getQItem", null,
                            out _) is SFQItem qItem)
                    {
                        // The id match ignores case, so "SRV1" and "srv1" count as the same
                        // server.
                        if (String.Compare(_lockServerId, qItem.LockServerID, true) ==
                            0)
                        {
                            var currentDate = DateTime.Now;
                            currentDate = currentDate.ToUniversalTime();
                            // Both sides are UTC ticks. RetryTimeStamp must be a decimal tick
                            // string, or Int64.Parse throws and the catch returns false. Example:
                            // a stored stamp five minutes ahead of now passes, and a stamp one
                            // tick in the past fails.
                            lockObtained = Int64.Parse(currentDate.Ticks.ToString()) <= Int64.Parse(qItem.RetryTimeStamp);
                        }
                    }

                    // Also false when the read-back did not parse to an SFQItem.
                    itemGranted = lockObtained;
                }
                catch (Exception e)
                {
                    // Any failure during the read-back or parse is logged and turned into a
                    // refused lock rather than passed on.
                    LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                        "Exception thrown while locking QItem: " + item.QItemID + ", Message: " + e.Message +
                        " Stack: " + e.StackTrace);
                    itemGranted = false;
                }
            }

            // Logged on both outcomes; the trailing boolean is the granted result.
            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                $"Exiting Obtaining lock on QItem: {item.QItemID} No Error {itemGranted}");
            return itemGranted;
        }

        /// <summary>
        /// Remove queue item
        /// </summary>
        /// <param name="item">Item to removed from queue</param>
        public void DeleteQueueItem(SFQItem item)
        {
            // The reply is not inspected, so the removal log line below is written even if the
            // service did not delete the item.
            _queueSvcHelpersWrapper.sendQSvcRequest("deleteQItem", _queueId, item, null, null, 0);
            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                "Removed item from queue QItem: " + item.QItemID);
        }


        /// <summary>
        /// Inserts an items into the specified, existing queue
        /// </summary>
        /// <param name="item"></param>
        public bool InsertQueueItem(SFQItem item)
        {
            var success = false;
            // An empty reply is the first failure signal; the JSON error flag below is the second.
            var resultStr = _queueSvcHelpersWrapper.sendQSvcRequest("createQItem", _queueId, item, null, null, 0);
            if (String.IsNullOrEmpty(resultStr))
            {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("Failed to add QItem: " + item.QItemID));
                return false;
            }
      
            // The reply is parsed as a generic API response, and only its Error flag is read.
            var error = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(resultStr).Error;
            
            if (error)
            {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("Failed to add QItem: " + item.QItemID));
                return false;
            }

            
            // Reached only when the reply was non-empty and its Error flag was false.
            success = true;
            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                    String.Format("Successfully added QItem: " + item.QItemID));
            

            return success;
        }

        /// <summary>
        /// Updates an item in the queue.
        /// </summary>
        /// <param name="item">Updated queue item</param>
        public bool UpdateQueueItem(SFQItem item)
        {
            var success = false;
            // Same request as the first step of LockQueueItem, but success here is judged by the
            // reply's error flag and there is no read-back.
            var resultStr = _queueSvcHelpersWrapper.sendQSvcRequest("updateQItem", _queueId, item, null, null, 0);
            if(String.IsNullOrEmpty(resultStr))
            {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("Failed to update QItem: " + item.QItemID));
                return false;
            }

            // As in InsertQueueItem, only the Error flag of the parsed reply decides the result.
            var error = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(resultStr).Error;

            if (error)
            {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception,
                    String.Format("Failed to update QItem: " + item.QItemID));
                return false;
            }

            success = true;
            LogManager.WriteLog(LogLevel.VERBOSE_INFO, LogMessageType.VERBOSE_LOGGING,
                String.Format("Successfully updated QItem: " + item.QItemID));

            return success;
        }


        /// <summary>
        /// Issues a Create New Named Queue request.
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public bool CreateQueue(string queueName)
        {
            var success = false;
           
            
            try
            {
                // queueName fills both the qname and qop arguments. The reply is ignored.
                _queueSvcHelpersWrapper.sendQSvcRequest("createQueue", _queueId, null, queueName, queueName, 0);
                // Success here means only that no exception was thrown.
                success = true;
            }
            catch (Exception exception)
            {
                LogManager.WriteLog(LogLevel.INFO, LogMessageType.Exception, String.Format("Exception: \n{0} \n{1}", exception.Message, exception.StackTrace));
            }
           
            return success;
        }
        #endregion
    }
}
