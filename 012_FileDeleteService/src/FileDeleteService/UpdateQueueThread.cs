/*
 * Pulls file-delete items from the remote queue.aspx list endpoint in time windows and copies each
 * one into every local delete queue through the queue service. Start walks from the registry's
 * stored start ticks up to now. It halves the window when a response is full or fails, doubles it
 * when responses stay light, and asks the server to clear a window once its FileCleanup items are
 * queued without error. PopulateDeleteQueue records the latest queued Archive timestamp and the
 * earliest failed timestamp in fields. GetNextLoopStartTicks turns them into the start ticks
 * stored for the next run, and only the constructor resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using Queue = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.Queue;

namespace FileDeleteService
{
    public class UpdateQueueThread
    {
        /// <summary>
        /// Needed only for items that carry no primary storage base path of their own.
        /// </summary>
        private readonly Lazy<string> _accountBasePath = new Lazy<string>(GetAccountBasePath, LazyThreadSafetyMode.PublicationOnly);
        /// <summary>
        /// Greatest insert date of a successfully queued item whose source is Archive, or the
        /// sentinel while none has been seen.
        /// </summary>
        private long latestArchiveItemTimeStamp;
        /// <summary>
        /// Earliest point that could not be queued: an item's insert date or, after repeated failed
        /// requests, a window's start ticks. The sentinel means no failure so far.
        /// </summary>
        private long earliestErrorTimeStamp;
        /// <summary>
        /// Delete queues from the queue service, cached by FetchDeleteQueueList and reused for as
        /// long as the list is non-empty.
        /// </summary>
        private List<Queue> queueList;

        /// <summary>
        /// How many runs may restart at the same earliest error timestamp before
        /// GetNextLoopStartTicks moves past it.
        /// </summary>
        private const int RetryLimit = 5;
        private const string DateTimeDisplayFormat = @"yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Real DateTime ticks are never negative, so -1 cannot collide with a stored timestamp. It
        /// marks both timestamp fields as unset.
        /// </summary>
        private const long TimeStampSentinelValue = -1;

        public UpdateQueueThread()
        {
            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::ctor - Enter");

            queueList = null;
            latestArchiveItemTimeStamp = TimeStampSentinelValue;
            earliestErrorTimeStamp = TimeStampSentinelValue;

            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::ctor - Exit");
        }

        public void Start()
        {
            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::Start - Enter");

            // The config goes into a static field on FileCleaner. It provides the zone id, the
            // signing secret and the base URL. Without it nothing is requested and the registry is
            // left untouched.
            FileCleaner.SCConfig = QueueSvcHelpers.GetSCConfigfromReg();
            if (FileCleaner.SCConfig == null)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, "UpdateQueueThread::Start - Could not obtain the SC Config values");
                return;
            }

            try
            {
                long startTicks;
                int retryInterval;
                int topLimit;
                long maxIntervalSeconds;
                // Reads from the registry the point to resume from, the request timeout in
                // milliseconds, the page size sent as top, and the widest window in seconds.
                RegistryHelper.FetchValues(out startTicks, out retryInterval, out topLimit, out maxIntervalSeconds);
                string zoneId = FileCleaner.SCConfig.ZoneID;
                string tempData2 = FileCleaner.SCConfig.TempData2;
                string queueUrl = FileCleaner.SCConfig.MeldaRixUrl + "queue.aspx";
                // The period parameter is added only when the configured value parses as an
                // integer.
                string periodParam = int.TryParse(Configuration.Period, out var intPeriod) ? $"&period={intPeriod}" : string.Empty;
                string commonParams = $"zoneid={zoneId}&id=filecleanup&fmt=json{periodParam}";

                // originalInterval is the current window length in seconds and changes on every
                // pass. maxIntervalSeconds stays fixed as the ceiling for widening.
                long originalInterval = maxIntervalSeconds;
                // When false, top is left out so the server returns everything in the window. This
                // is used only once the window has shrunk to one second.
                bool addTopParam = true;
                // The last window can end after the current time. The loop stops once startTicks
                // reaches the present.
                while (startTicks < DateTime.Now.Ticks)
                {
                    DateTime startDate = new DateTime(startTicks);
                    startDate = startDate.AddSeconds(originalInterval);  // Convert to ticks (+ originalInterval seconds in ticks)
                    // Example: a 3600-second window adds 36,000,000,000 ticks (100 ns each) to
                    // startTicks.
                    long endTicks = startDate.Ticks;
                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start MainApp List - " +
                        $"start: {startTicks} [{FormatDate(startTicks)}] end: {endTicks} [{FormatDate(endTicks)}]");

                    string topParam = addTopParam ? $"&top={topLimit}" : string.Empty;
                    string requestString = $"op=list&{commonParams}{topParam}&start={startTicks}&end={endTicks}";
                    string url = GetSignedUri(queueUrl, tempData2, requestString);
                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::Start - call MainApp List: " + url);

                    // A failed request yields null, which TryGetJsonArray rejects, sending control
                    // to the halving branch.
                    string jsonData = SendRequest(url, retryInterval);

                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - MainApp response: jsonData.Length={jsonData?.Length}");

                    // Populate the delete queue
                    // Also populate queue for the FC App request that originated from a web client download request
                    int itemCount = 0;
                    if (TryGetJsonArray(jsonData, out var itemList))
                    {
                        itemCount = itemList.Count;
                        LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - MainApp response: itemList.Count={itemCount}");

                        if (itemCount > 0)
                        {
                            // Items are queued only when the response is known to be complete:
                            // either top was not sent, or fewer than topLimit came back. A full
                            // page is skipped and refetched in a smaller window.
                            if (!addTopParam || itemCount < topLimit)
                            {
                                // A shortfall marks this window's start as the error point unless
                                // one is already set. PopulateDeleteQueue may already have set it
                                // to an item's insert date.
                                if (PopulateDeleteQueue(itemList, out bool populatedFcqItems) != itemCount && earliestErrorTimeStamp == TimeStampSentinelValue)
                                {
                                    earliestErrorTimeStamp = startTicks;
                                }

                                // The clear is sent only while no error has been recorded anywhere
                                // in this run, so items that failed stay on the server for the
                                // next run.
                                if (populatedFcqItems && earliestErrorTimeStamp == TimeStampSentinelValue)
                                {
                                    requestString = $"op=clear&{commonParams}&start={startTicks}&end={endTicks}";
                                    url = GetSignedUri(queueUrl, tempData2, requestString);
                                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::Start - MainApp clear list: " + url);
                                    // The clear uses no timeout, and its response is not checked.
                                    SendRequest(url);
                                }
                            }
                        }
                        
                        // If we are received topLimit items, it is unclear how many more may be queued so
                        // we need to reduce the request interval
                        if (itemCount >= topLimit && (originalInterval > 1 || addTopParam))
                        {
                            originalInterval = Math.Max(1, originalInterval / 2);
                            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - Received {itemCount} items >= topLimit({topLimit}). "
                                + $"Reducing interval to {originalInterval} seconds and retrying.");
                            addTopParam = originalInterval > 1;
                            continue;
                        }
                    }
                    else if (originalInterval > 1)
                    {
                        // Bad or empty responses halve the window and retry the same start.
                        // Integer division takes 3 to 1. At one second the window is given up and
                        // its start recorded as the error point in the next branch.
                        originalInterval /= 2;
                        LogManager.WriteLog(LogLevel.DebugExtra, LogMessageType.DebugWarning, "UpdateQueueThread::Start - There was error or timeout in response. "
                            + $"Reducing interval to {originalInterval} and trying again");
                        addTopParam = originalInterval > 1;
                        continue;
                    }
                    else if (earliestErrorTimeStamp == TimeStampSentinelValue)
                    {
                        earliestErrorTimeStamp = startTicks;
                    }

                    // Now all available queue items in the given interval are processed

                    // If item count is less than topLimit, we can increase interval
                    if (itemCount < topLimit && originalInterval <= maxIntervalSeconds / 2)
                    {
                        originalInterval *= 2;
                        LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - Received {itemCount} items < topLimit({topLimit}). "
                            + $"Increasing interval to {originalInterval} seconds.");
                    }
                    // Each new window starts at the end of the one just processed, with top sent
                    // again.
                    startTicks = endTicks;  // next start ticks
                    addTopParam = true;

                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - Next startTicks: {startTicks}");
                }
                LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::Start - MainApp Loop Done");

                // The sentinel means no Archive item was queued and no error was recorded. The
                // stored start ticks then stay as they were, and the next run rescans from the
                // same point.
                long nextLoopStartTicks = GetNextLoopStartTicks();
                if (nextLoopStartTicks != TimeStampSentinelValue)
                {
                    RegistryHelper.StoreStartTicks(nextLoopStartTicks);
                    LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, $"UpdateQueueThread::Start - Stored next loop start ticks: {nextLoopStartTicks}, " +
                        $"start time: {FormatDate(nextLoopStartTicks)}");
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, "UpdateQueueThread::Start - Exception thrown " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends a GET and returns the UTF-8 body, honouring a byte order mark if present. The
        /// optional timeout is in milliseconds, and the configured proxy is used when one is set.
        /// Any exception is logged and turned into null, so callers treat null as failure.
        /// </summary>
        private static string SendRequest(string url, int? timeout = null)
        {
            WebResponse response = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.ContentType = "application/x-www-form-urlencoded";

                if (timeout != null)
                {
                    req.Timeout = (int)timeout;
                }

                if (OnPremise.IsProxyConfigured())
                {
                    req.Proxy = OnPremise.GetProxyObject(true);
                }

                response = req.GetResponse();
                StreamReader streamRead = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true);
                var result = streamRead.ReadToEnd();

                streamRead.Close();
                response.Close();

                return result;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::SendRequest - {url} \nException {ex}");
                return null;
            }
            finally
            {
                // Also closes the response when reading failed after GetResponse returned.
                response?.Close();
            }
        }

        /// <summary>
        /// Returns false for a blank body, a payload whose Error flag is set, or JSON that fails to
        /// parse. Each case is logged, and jsonArray is left null.
        /// </summary>
        private static bool TryGetJsonArray(string response, out List<MeldaRixApiV1QueueItem> jsonArray)
        {
            jsonArray = null;
            if (string.IsNullOrWhiteSpace(response))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, "UpdateQueueThread::TryGetJsonArray - MainApp response is empty");
                return false;
            }

            try
            {
                var responsePayload = SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1QueueItem>>>(response);
                if (responsePayload.Error)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::TryGetJsonArray - Error in MainApp Respose: {responsePayload}");
                    return false;
                }

                jsonArray = responsePayload.Value;

                return true;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::TryGetJsonArray - Exception while parsing MainApp response {response}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returns how many items reached every delete queue. A failure on one item is logged and
        /// the loop moves on to the next item.
        /// </summary>
        private int PopulateDeleteQueue(List<MeldaRixApiV1QueueItem> jsonArray, out bool populatedFcqItems)
        {
            populatedFcqItems = false;
            int successfulItemCount = 0;
            for (int i = 0; i < jsonArray.Count; i++)
            {
                // Staying at the sentinel tells the catch block that the failure happened before
                // the insert date could be read.
                long insertDate = TimeStampSentinelValue;
                try
                {
                    insertDate = jsonArray[i].InsertDate;
                    MeldaRixApiV1QueueItemData item = jsonArray[i].Data;

                    // If source is Archive (MainApp web client), we use the Primary StorageBasePath from Queue Item.
                    // If source is  null/empty (ssc-fc, app to SSC answer to action after download by email is clicked)
                    // or null/empty (ssap, MVC web client archive), we use the Primary StorageBasePath of the user's account.
                    string primaryStorageBasePath = item.PrimaryStorageBasePath;
                    if (string.IsNullOrEmpty(primaryStorageBasePath))
                    {
                        // The account path is fetched on first need through the Lazy and kept
                        // once it succeeds. A failed fetch throws and is tried again on the next need.
                        primaryStorageBasePath = _accountBasePath.Value;
                    }

                    string relativePath = item.FilePath;
                    string source = item.Source;
                    if (AddItemToDeleteQueue(insertDate, primaryStorageBasePath, relativePath))
                    {
                        successfulItemCount++;
                        // Only Archive items move the resume point forward.
                        if (insertDate > latestArchiveItemTimeStamp && string.Equals(source, "Archive", StringComparison.OrdinalIgnoreCase))
                        {
                            latestArchiveItemTimeStamp = insertDate;
                        }

                        // The flag is set once any successful item in the batch is a
                        // FileCleanup item.
                        populatedFcqItems |= string.Equals(source, "FileCleanup", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (earliestErrorTimeStamp == TimeStampSentinelValue)
                    {
                        // return how many items to queue vs how many items successfully queued before error
                        // This error will be the earliest
                        earliestErrorTimeStamp = insertDate;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::PopulateDeleteQueue - Exception populating delete queue with {jsonArray[i]}: {ex}");
                    if (insertDate != TimeStampSentinelValue)
                    {
                        // Unlike the failed-add branch, this keeps the smallest insert date seen,
                        // even if an error point was already set.
                        if (earliestErrorTimeStamp == TimeStampSentinelValue || insertDate < earliestErrorTimeStamp)
                        {
                            earliestErrorTimeStamp = insertDate;
                            LogManager.WriteLog(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::PopulateDeleteQueue - " +
                                $"Set earliestErrorTimeStamp: {earliestErrorTimeStamp}");
                        }
                    }
                }
            }
            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::PopulateDeleteQueue - " +
                $"Populated Delete Queue with {successfulItemCount} items out of {jsonArray.Count} items");
            return successfulItemCount;
        }

        /// <summary>
        /// Builds one delete item and creates it in each delete queue in turn. It stops at the
        /// first queue whose response reports an error, and queues earlier in the list keep the
        /// item. Returns false when no queues are available.
        /// </summary>
        private bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath)
        {
            bool success = true;

            // This local list shadows the field of the same name.
            List<Queue> queueList = FetchDeleteQueueList();
            if (queueList == null || queueList.Count == 0)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, "UpdateQueueThread::AddItemToDeleteQueue - Could not fetch delete queue list. " +
                    $"Therefore, could not add queue item with insertDate: {insertDate}, primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                return false;
            }

            // A GUID string has 36 characters. Dropping the first two and prefixing "fi" keeps the
            // id at 36.
            string itemId = "fi" + Guid.NewGuid().ToString().Substring(2);
            // The insert date is passed as its decimal tick string.
            SFQItem sfQItem = new SFQItem(itemId, "delete", insertDate.ToString(), "None", "None", 
                string.Empty, string.Empty, "0", string.Empty, "None", "1");
            // The file path is the base path joined with the item's relative path.
            string legacyFilePath = SFPathUtils.CombineSFPath(primaryStorageBasePath, relativePath);
            sfQItem.AddToItemBlob("filepath", legacyFilePath);
            foreach (Queue queue in queueList)
            {
                string response = QueueSvcHelpers.sendQSvcRequest("createQItem", queue.id, sfQItem);
                if (ErrorInResponse(response))
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, "UpdateQueueThread::AddItemToDeleteQueue - Error creating item in queue " + queue.id + " " + 
                        $"with insertDate: {insertDate}, primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                    success = false;
                    break;
                }
            }

            return success;
        }

        private List<Queue> FetchDeleteQueueList()
        {
            // Only a non-empty cached list is reused. A null or empty result makes the next call
            // ask the service again.
            if (queueList != null && queueList.Count > 0)
            {
                return queueList;
            }

            string response = QueueSvcHelpers.sendQSvcRequest("getqueue");
            // The as cast yields null if the parsed value is not a List of Queue, and
            // AddItemToDeleteQueue then fails the item.
            queueList = QueueSvcHelpers.GetValuesFromJSON(response, "getqueues", "delete", out string errorResponse) as List<Queue>;
            LogManager.WriteLog1(LogLevel.DebugExtra, LogMessageType.DebugInfo, "UpdateQueueThread::UpdateDeleteQueue - QueueSDK:getqueues(delete): " +
                    $"queueList.Count={queueList?.Count}, errorResponse={errorResponse}");
            return queueList;
        }

        // This will return the nextLoopStartTicks given the status of the last archive item processed 
        // and the earliestErrorTimeStamp: we never skip an error item.
        // Retries the earliestErrorTimeStamp maximum of RetryLimit number of times.
        // Returns 
        // -1: if there are no archive items populated and errors, i.e. this method is 
        // called before anything has been populated or if the data had no Archive items.
        // n: n > 0 means the start time stamp for processing the next queue items in the next loop
        private long GetNextLoopStartTicks()
        {
            // Example: Archive item at 500, error at 300. Each run that sees error 300 raises its
            // retry count and restarts at 300. The fifth time, the count is reset and the run
            // resumes at 500 instead.
            if (latestArchiveItemTimeStamp != TimeStampSentinelValue && earliestErrorTimeStamp != TimeStampSentinelValue)
            {
                // All the error items before latest archive item are processed, move on to latest archive item
                if (latestArchiveItemTimeStamp < earliestErrorTimeStamp)
                {
                    return latestArchiveItemTimeStamp;
                }
                else if (RegistryHelper.IncrementRetryCount(earliestErrorTimeStamp) >= RetryLimit)
                {
                    RegistryHelper.ResetRetryCount();
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.DebugWarning, $"UpdateQueueThread::GetNextLoopStartTicks Retry limit reached for startTicks: {earliestErrorTimeStamp}, " +
                        $"start time: {FormatDate(earliestErrorTimeStamp)}. Reset retry count to 0");
                    return latestArchiveItemTimeStamp;
                }
                else
                {
                    return earliestErrorTimeStamp;
                }
            }
            else if (latestArchiveItemTimeStamp != TimeStampSentinelValue)
            {
                RegistryHelper.ResetRetryCount();
                return latestArchiveItemTimeStamp;
            }
            else
            {
                // With no Archive item this returns either the error point or the sentinel. The
                // retry count is left unchanged.
                return earliestErrorTimeStamp;
            }
        }

        /// <summary>
        /// Only an explicit Error flag counts as failure. Blank or unparsable responses are treated
        /// as success, so AddItemToDeleteQueue carries on.
        /// </summary>
        private static bool ErrorInResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                var responsePayload = SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(response);
                return responsePayload.Error;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::ErrorInResponse response: {response}, Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// The whole URL, query included, is signed with the secret. The escaped signature is
        /// appended with "&amp;", so it follows the query string every caller here supplies.
        /// </summary>
        private static string GetSignedUri(string url, string secret, string queryParams = null)
        {
            string urlString = url;
            if (queryParams != null)
            {
                urlString = url + "?" + queryParams;
            }

            var uri = new Uri(urlString);
            string signature = OnPremise.Sign(uri, secret);

            return urlString + "&h=" + Uri.EscapeDataString(signature);
        }

        private static string FormatDate(long ticks) => new DateTime(ticks).ToString(DateTimeDisplayFormat);

        /// <summary>
        /// A missing base path becomes an empty string. Exceptions are logged and rethrown so that
        /// the Lazy stores no value and runs this again on the next need.
        /// </summary>
        private static string GetAccountBasePath()
        {
            try
            {
                // Blocks synchronously on the async call. It runs through the Lazy in the caller
                // until it succeeds.
                var result = new MeldaRixAuthService(null).GetMeldaRixClient().Accounts.GetPreferences().ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                return result.PrimaryStorageBasePath ?? string.Empty;
            } 
            catch(Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.ErrorInfo, $"UpdateQueueThread::GetAccountBasePath Exception: {ex}");
                throw;
            }
            return string.Empty;
        }
    }
}
