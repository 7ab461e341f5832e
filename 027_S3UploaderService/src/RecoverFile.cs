/*
 * Reports the results of storage zone file recoveries back to the backend. StartRecovery asks the
 * queue service for the recovery queues, loads each queue's items into the shared recoveryQItems
 * list and passes the queue id to ProcessQueueItem, which drains that list. For a finished
 * recovery (recovered 1 or -1) it builds a recoverycomplete URL, signs its path and query with
 * Sign and the zone secret, sends it, and deletes the item from the queue service; other items are
 * only dropped from the local list. StartRecovery finally re-enables the recovery timer that its
 * caller disabled for the pass.
 */
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace S3UploaderService
{
    /// <summary>
    /// Reports the outcome of storage zone file recoveries. The items of the recovery queues are read from the queue service,
    /// the backend is notified of a recovered success / failure status through a signed request, and the handled items
    /// are deleted from the queue.
    /// </summary>
    internal class RecoverFile
    {
        /// <summary>
        /// Holds the items of the queue being handled; StartRecovery replaces it for each queue and
        /// ProcessQueueItem empties it, so they must run in that order on one instance.
        /// </summary>
        private List<SFQItem> recoveryQItems;

        /// <summary>
        /// Handles queues one after another; a queue whose item response cannot be read as a list
        /// is logged and skipped while the rest still run. An exception escaping here skips the
        /// re-enable at the end, which the caller's catch then does.
        /// </summary>
        public void StartRecovery()
        {
            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::StartRecovery - Enter"));

            string qSvcOutput = string.Empty;

            //Step 1 Get the Queues from Queue Service
            qSvcOutput = QueueSvcHelpers.sendQSvcRequest("getqueue", null);

            string message;
            // The pattern match fails both for a null result and for any other type, so an
            // unreadable queue response takes the "No Recovery Queues" branch.
            if (QueueSvcHelpers.GetValuesFromJSON(qSvcOutput, "getqueues", "recovery", out message) is List<Queue> outputQueues)
            {
                for (int index = 0; index < outputQueues.Count; index++)
                {
                    //get the response
                    qSvcOutput = QueueSvcHelpers.sendQSvcRequest("getQItems", outputQueues[index].id);

                    string errorMessage = string.Empty;
                    recoveryQItems = QueueSvcHelpers.GetValuesFromJSON(qSvcOutput, "getQItems", null, out errorMessage) as List<SFQItem>;

                    if (recoveryQItems != null)
                    {
                        ProcessQueueItem(outputQueues[index].id);
                    }
                    else
                    {
                        LogManager.WriteLog1(LogLevel.error, LogMessageType.Error, string.Format("RecoverFile::StartRecovery - Error processing QueueItems Response"));
                    }
                }
            }
            else
            {
                LogManager.WriteLog1(LogLevel.debug, LogMessageType.Error, string.Format("StartRecovery - No Recovery Queues"));
            }

            // Turned back on only here, so the AutoReset timer starts the next pass after this one
            // has finished.
            S3Uploader.recoveryTimer.Enabled = true;

            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::StartRecovery - Exit"));
        }

        /// <summary>
        /// Every path through the loop removes the item it took, so the loop ends once the list is
        /// empty.
        /// </summary>
        public void ProcessQueueItem(string recoverQId)
        {
            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::ProcessQueueItem Enter"));

            if (recoveryQItems == null)
            {
                LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("No items"));
                return;
            }

            SFQItem recoverQItem = null;
            bool deleteQItem = true;

            while (recoveryQItems.Count > 0)
            {
                deleteQItem = true;
                //Pop the first QItem - Dequeue from the recovery Process queue

                recoverQItem = recoveryQItems.First();

                LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("Processing item ID: {0}", recoverQItem.QItemID));

                try
                {
                    if (deleteQItem)
                    {
                        LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("Item Blob {0}", String.Join("|", recoverQItem.ItemBlob)));

                        // A missing or non-numeric value makes int.Parse throw; the catch below
                        // then drops the item locally without deleting it from the queue service.
                        int recovered = int.Parse(recoverQItem.GetFromItemBlob("recovered"));

                        // Recovery not finished yet: the item leaves this pass but is not deleted
                        // from the queue service.
                        if (recovered == 0)
                        {
                            recoveryQItems.Remove(recoverQItem);
                            continue;
                        }
                        else if (recovered == 1 || recovered == -1)
                        {
                            string Subdomain = recoverQItem.GetFromItemBlob("subdomain");
                            string opid = recoverQItem.GetFromItemBlob("opid");
                            string zoneId = recoverQItem.GetFromItemBlob("zoneid");
                            string method = "SUCCESS";

                            string strEndPoint = string.Format("https://{0}/rest/{1}.aspx?op={2}&opid={3}&zoneid={4}&fmt=json", Subdomain,
                                "storagecenter", "recoverycomplete", opid, zoneId);

                            // A failed recovery adds error=1 and passes the stored reason as the
                            // method argument instead of "SUCCESS".
                            if (recovered == -1)
                            {
                                strEndPoint += "&error=1";
                                method = recoverQItem.GetFromItemBlob("reason");
                            }

                            string secret = OnPremise.GetZoneSecret();

                            // The signature is computed before the h parameter is appended, so h
                            // itself is not part of what is signed.
                            string sig = Sign(new Uri(strEndPoint), secret);

                            // Base64 output can contain '+', '/' and '=', which EscapeDataString
                            // percent-encodes so they survive in the query string.
                            strEndPoint = strEndPoint + "&h=" + Uri.EscapeDataString(sig);

                            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("Calling {0}", strEndPoint));

                            // Any response that returns without an exception lets the item be
                            // deleted below; its content is only logged.
                            var response = OnPremise.SendRequest(strEndPoint, method, null);

                            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("Response = {0}", response));
                        }
                        else
                        {
                            recoveryQItems.Remove(recoverQItem);
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.error, LogMessageType.Error, string.Format("Exception: \n{0} \n{1}", ex.Message, ex.StackTrace));
                    recoveryQItems.Remove(recoverQItem);
                    continue;
                }

                //DeleteQitem if Processing is Successful or deletQItem is set to True

                if (deleteQItem)
                {
                    //delete the Q item
                    LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("Trying to remove QItem ID {0}", recoverQItem.QItemID));
                    QueueSvcHelpers.sendQSvcRequest("deleteQItem", recoverQId, recoverQItem);
                }

                recoveryQItems.Remove(recoverQItem);
            }

            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::ProcessQueueItem Exit"));
        }

        /// <summary>
        /// Returns Base64(HMAC-SHA256 of the UTF-8 path and query), keyed by the Base64-decoded
        /// secret; scheme and host are not covered. A secret that is not valid Base64 throws, which
        /// ProcessQueueItem's catch turns into dropping the item.
        /// </summary>
        public string Sign(Uri uri, string secret)
        {
            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::Sign - Enter"));
            string str = uri.PathAndQuery;

            HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(secret));

            byte[] hashOut = hmac.ComputeHash(new UTF8Encoding().GetBytes(str));

            LogManager.WriteLog1(LogLevel.debug, LogMessageType.Trace, string.Format("RecoverFile::Sign - Exit"));

            return Convert.ToBase64String(hashOut);
        }
    }
}
