/*
 * Pulls file-cleanup entries from the queue endpoint in time windows and creates a delete item for
 * each one in every delete queue. Start moves a cursor, read from writable state, forward one
 * window at a time until it passes the current time. For each window it sends a signed list
 * request and passes the parsed items to PopulateDeleteQueue. A signed clear request acknowledges
 * the window only when file-cleanup items were queued and no error is recorded. Two shared fields,
 * the latest queued Archive timestamp and the earliest failure timestamp, feed
 * GetNextLoopStartTicks, which uses a persisted retry count to choose where the next run resumes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using Queue = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.Queue;
using MeldaRixApiV1QueueItem = MeldaRix.Libraries.Common.Models.MeldaRixApiV1QueueItem;
using MeldaRixApiV1QueueItemData = MeldaRix.Libraries.Common.Models.MeldaRixApiV1QueueItemData;

namespace MeldaRix.StorageCenter.FileDeleteService.Threads
{
    /// <summary>
    /// Retrieves file cleanup items and adds them to the delete queues
    /// </summary>
    public class UpdateQueueThread
    {
        private readonly ILogger<UpdateQueueThread> _logger;
        private readonly FileDeleteQueueProducerTaskOptions _options;
        private readonly StorageCenterOptions _scOptions;
        private readonly IWritableOptions<FileDeleteQueueProducerTaskState> _state;

        /// <summary>
        /// Both fields hold insert dates or window start ticks, with TimeStampSentinelValue meaning
        /// none has been seen yet; no code here resets them, so they carry over between Start calls
        /// on the same instance.
        /// </summary>
        private long _latestArchiveItemTimeStamp;
        private long _earliestErrorTimeStamp;
        /// <summary>
        /// Cached delete queue list; it stays null or empty until the queue service returns at
        /// least one queue.
        /// </summary>
        private List<Queue> _queueList;

        /// <summary>
        /// Account-wide base path, fetched only when an item arrives without a
        /// PrimaryStorageBasePath of its own.
        /// </summary>
        private readonly Lazy<string> _accountBasePath;

        public UpdateQueueThread(
            ILogger<UpdateQueueThread> logger,
            IOptionsSnapshot<FileDeleteQueueProducerTaskOptions> options,
            IOptionsSnapshot<StorageCenterOptions> scOptions,
            IWritableOptions<FileDeleteQueueProducerTaskState> state)
        {
            _logger = logger;
            _state = state;
            _options = options.Value;
            _scOptions = scOptions.Value;
            _queueList = null;
            _latestArchiveItemTimeStamp = TimeStampSentinelValue;
            _earliestErrorTimeStamp = TimeStampSentinelValue;

            _accountBasePath = new Lazy<string>(GetAccountBasePath);
        }

        public void Start()
        {
            _logger.LogInformation("UpdateQueueThread::Start - Enter");
            try
            {
                // The persisted StartDate is the cursor: each window starts here, and the loop
                // runs until the cursor reaches the current time.
                long startTicks = _state.Value.StartDate.Ticks;
                int requestTimeoutSec = _options.HttpRequestTimeout;
                int topLimit = _options.TopLimitItemsPerRequest;
                // RetrieveInterval in whole seconds; currentInterval uses the same unit, since
                // window ends are built with AddSeconds.
                long defaultIntervalTicks = (long)_options.RetrieveInterval.TotalSeconds;
                string zoneId = _scOptions.ZoneId;
                string secret = _scOptions.TempData2.FromDPAPI();
                string baseUrl = _scOptions.MeldaRixUrl + "queue.aspx";
                string periodParam = $"&period={_options.RecycleBinRetentionDays}";
                // The list and clear requests share these parameters, so both name the same queue
                // id and retention period.
                string signedParams = "zoneid=" + zoneId + "&id=filecleanup&fmt=json" + periodParam;
                // When true, the list request carries top=topLimit, and a result of that size is
                // treated as possibly cut short.
                bool applyTopToListUrl = true;
                long currentInterval = defaultIntervalTicks;

                while ((new DateTime(startTicks)) < DateTime.Now)
                {
                    DateTime startTime = new DateTime(startTicks);
                    // The window end may lie past the current time, because the loop condition
                    // checks only the start.
                    long endTicks = (startTime.AddSeconds(currentInterval)).Ticks;

                    _logger.LogInformation("UpdateQueueThread::Start MainApp List - " + $"start: {startTicks} [{FormatDate(startTicks)}] end: {endTicks} [{FormatDate(endTicks)}]");

                    string topQuery = applyTopToListUrl ? $"&top={topLimit}" : string.Empty;
                    string requestParams = $"op=list&{signedParams}{topQuery}&start={startTicks}&end={endTicks}";
                    string requestUrl = GetSignedUri(baseUrl, secret, requestParams);

                    _logger.LogInformation("UpdateQueueThread::Start - call MainApp List: " + requestUrl);
                    string jsonData = SendRequest(requestUrl, requestTimeoutSec);
                    _logger.LogInformation($"UpdateQueueThread::Start - MainApp response: jsonData.Length={jsonData?.Length}");

                    int itemsCount = 0;
                    if (TryGetJsonArray(jsonData, out List<MeldaRixApiV1QueueItem> jsonArray))
                    {
                        itemsCount = jsonArray.Count;
                        _logger.LogInformation($"UpdateQueueThread::Start - MainApp response: itemList.Count={itemsCount}");
                        if (itemsCount > 0)
                        {
                            // With top applied, a full page (itemsCount >= topLimit) may be
                            // incomplete, so it is not queued here and the window is shrunk below
                            // instead; without top, every returned item is queued.
                            if (!applyTopToListUrl || itemsCount < topLimit)
                            {
                                int dequeued = PopulateDeleteQueue(jsonArray, out bool populatedFcqItems);
                                // A shortfall marks this window start as the error point, unless
                                // PopulateDeleteQueue or an earlier window has already recorded
                                // one.
                                if (dequeued != itemsCount && _earliestErrorTimeStamp == TimeStampSentinelValue)
                                {
                                    _earliestErrorTimeStamp = startTicks;
                                }
                                // Only send acks back if queue is populated
                                if (populatedFcqItems && _earliestErrorTimeStamp == TimeStampSentinelValue)
                                {
                                    requestParams = $"op=clear&{signedParams}&start={startTicks}&end={endTicks}";
                                    requestUrl = GetSignedUri(baseUrl, secret, requestParams);
                                    _logger.LogInformation("UpdateQueueThread::Start - MainApp clear list: " + requestUrl);
                                    SendRequest(requestUrl);
                                }
                            }
                        }

                        // Example: with interval 3600, topLimit 1000 and 1000 items returned, the
                        // interval becomes 1800 and the same start is listed again; at 1 second
                        // top is dropped, the next pass queues everything returned, and a full
                        // result then falls through because both conditions are false.
                        if (itemsCount >= topLimit && (currentInterval > 1 || applyTopToListUrl))
                        {
                            currentInterval = Math.Max(1, currentInterval / 2);
                            _logger.LogInformation($"UpdateQueueThread::Start - Received {itemsCount} items >= topLimit({topLimit}). " +
                                $"Reducing interval to {currentInterval} seconds and retrying.");
                            applyTopToListUrl = currentInterval > 1;
                            continue;
                        }
                    }
                    else
                    {
                        // Issue with response from MainApp, reduce interval and try again
                        if (currentInterval > 1)
                        {
                            // A missing or unparseable response halves the window and lists the
                            // same start again.
                            currentInterval /= 2;
                            _logger.LogWarning($"UpdateQueueThread::Start - There was error or timeout in response. " +
                                $"Reducing interval to {currentInterval} and trying again");
                            continue;
                        }
                        else if (_earliestErrorTimeStamp == TimeStampSentinelValue)
                        {
                            // At a one-second window the failure is recorded at the window start,
                            // and the cursor still moves past it.
                            _earliestErrorTimeStamp = startTicks;
                        }
                    }

                    // Grows the window back after one that fit: with default 3600, interval 1800
                    // and 400 items, the next window is 3600 again; comparing against half the
                    // default keeps the interval at or below the default.
                    if (itemsCount < topLimit && currentInterval <= (defaultIntervalTicks / 2))
                    {
                        currentInterval *= 2;
                        _logger.LogInformation($"UpdateQueueThread::Start - Received {itemsCount} items < topLimit({topLimit}). " +
                            $"Increasing interval to {currentInterval} seconds.");
                    }

                    // The cursor advances to this window's end, which was computed from the
                    // interval the window was listed with.
                    startTicks = endTicks;

                    // Each new window starts with top applied again.
                    applyTopToListUrl = true;

                    _logger.LogInformation($"UpdateQueueThread::Start - Next startTicks: {startTicks}");
                }

                _logger.LogInformation("UpdateQueueThread::Start - MainApp Loop Done");

                // With no resume point, the stored start date is left unchanged, so the next call
                // lists again from the same start.
                long nextLoopStartTicks = GetNextLoopStartTicks();
                if (nextLoopStartTicks != TimeStampSentinelValue)
                {
                    // Persist cursor state to survive process restarts
                    _state.TryUpdate(x => x.SetStartDate(new DateTime(nextLoopStartTicks, DateTimeKind.Local)));
                    _logger.LogInformation($"UpdateQueueThread::Start - Stored next loop start ticks: {nextLoopStartTicks}, " +
                        $"start time: {FormatDate(nextLoopStartTicks)}");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "UpdateQueueThread::Start - Exception thrown");
            }
        }

        /// <summary>
        /// Sends a GET and returns the body read as UTF-8, or logs and returns null if anything
        /// throws, including the WebException that GetResponse raises for an error status; a
        /// configured proxy from OnPremise is used.
        /// </summary>
        private string SendRequest(string url, int? timeout = null)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = "application/x-www-form-urlencoded";
                // The timeout is set only when one is passed; otherwise the request default
                // applies.
                if (timeout != null)
                {
                    request.Timeout = timeout.Value;
                }
                if (OnPremise.IsProxyConfigured())
                {
                    request.Proxy = OnPremise.GetProxyObject();
                }
                using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        reader.Close();
                        return json;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "UpdateQueueThread::SendRequest - " + url + " Exception");
                return null;
            }
        }

        /// <summary>
        /// Returns true with the parsed list only when the response is non-blank, deserializes, and
        /// has a false Error flag; each failure is logged and returns false with a null list.
        /// </summary>
        private bool TryGetJsonArray(string response, out List<MeldaRixApiV1QueueItem> jsonArray)
        {
            jsonArray = null;
            if (string.IsNullOrWhiteSpace(response))
            {
                _logger.LogError("UpdateQueueThread::TryGetJsonArray - MainApp response is empty");
                return false;
            }

            try
            {
                MeldaRixApiResponse<List<MeldaRixApiV1QueueItem>> safeResponse =
                    SafeJsonConverter.Deserialize<MeldaRixApiResponse<List<MeldaRixApiV1QueueItem>>>(response);
                if (safeResponse.Error)
                {
                    _logger.LogError($"UpdateQueueThread::TryGetJsonArray - Error in MainApp Response: {safeResponse}");
                    return false;
                }

                jsonArray = safeResponse.Value;
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "UpdateQueueThread::TryGetJsonArray - Exception while parsing MainApp response " + response);
                return false;
            }
        }

        /// <summary>
        /// Number of runs that may resume at the same error timestamp before GetNextLoopStartTicks
        /// moves past it.
        /// </summary>
        private const int RetryLimit = 5;
        private const string DateTimeDisplayFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Marks "no timestamp" in both tracking fields and is also the "nothing to store" result
        /// of GetNextLoopStartTicks.
        /// </summary>
        private const long TimeStampSentinelValue = -1;

        /// <summary>
        /// Queues each item and returns how many succeeded; populatedFcqItems becomes true if any
        /// queued item's source is FileCleanup, and queued Archive items raise
        /// _latestArchiveItemTimeStamp to their largest insert date.
        /// </summary>
        private int PopulateDeleteQueue(List<MeldaRixApiV1QueueItem> jsonArray, out bool populatedFcqItems)
        {
            populatedFcqItems = false;
            int totalDequeued = 0;
            for (int i = 0; i < jsonArray.Count; i++)
            {
                long insertDate = TimeStampSentinelValue;
                try
                {
                    insertDate = jsonArray[i].InsertDate;
                    MeldaRixApiV1QueueItemData data = jsonArray[i].Data;
                    string primaryStorageBasePath = data.PrimaryStorageBasePath;
                    if (string.IsNullOrEmpty(primaryStorageBasePath))
                    {
                        // If GetAccountBasePath throws, the Lazy keeps that exception, so every
                        // later item without its own base path also lands in the catch below.
                        primaryStorageBasePath = _accountBasePath.Value;
                    }

                    string relativePath = data.FilePath;
                    string source = data.Source;

                    bool add = AddItemToDeleteQueue(insertDate, primaryStorageBasePath, relativePath);
                    if (add)
                    {
                        totalDequeued++;
                        if ((insertDate > _latestArchiveItemTimeStamp) && string.Equals(source, "Archive", StringComparison.OrdinalIgnoreCase))
                        {
                            _latestArchiveItemTimeStamp = insertDate;
                        }

                        populatedFcqItems |= string.Equals(source, "FileCleanup", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        // failed to create queue item due to api error
                        if (_earliestErrorTimeStamp == TimeStampSentinelValue)
                        {
                            _earliestErrorTimeStamp = insertDate;
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"UpdateQueueThread::PopulateDeleteQueue - Exception populating delete queue with {jsonArray[i]}");
                    // postpone calling ack as this entry failed.
                    if (insertDate != TimeStampSentinelValue)
                    {
                        if (_earliestErrorTimeStamp == TimeStampSentinelValue || insertDate < _earliestErrorTimeStamp)
                        {
                            _earliestErrorTimeStamp = insertDate;
                            _logger.LogInformation($"UpdateQueueThread::PopulateDeleteQueue - Set _earliestErrorTimeStamp: {_earliestErrorTimeStamp}");
                        }
                    }
                }
            }

            _logger.LogInformation($"UpdateQueueThread::PopulateDeleteQueue - " +
                $"Populated Delete Queue with {totalDequeued} items out of {jsonArray.Count} items");
            return totalDequeued;
        }


        /// <summary>
        /// Builds one delete item and creates it in every delete queue; false means the queue list
        /// was unavailable, the path left the base, or a queue reported an error.
        /// </summary>
        private bool AddItemToDeleteQueue(long insertDate, string primaryStorageBasePath, string relativePath)
        {
            List<Queue> queues = FetchDeleteQueueList();
            if (queues == null || queues.Count == 0)
            {
                _logger.LogError($"UpdateQueueThread::AddItemToDeleteQueue - Could not fetch delete queue list. " +
                    $"Therefore, could not add queue item with insertDate: {insertDate}, primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                return false;
            }

            // The id is "fi" followed by a new GUID string without its first two characters; the
            // insert date is carried as text.
            SFQItem item = new SFQItem("fi" + Guid.NewGuid().ToString().Substring(2), "delete", insertDate.ToString(), "None", "None",
                string.Empty, string.Empty, "0", string.Empty, "None", "1");
            // Path.Combine returns relativePath alone when it is rooted, and ".." segments can
            // climb out of the base; the check below rejects both.
            string filePath = Path.Combine(primaryStorageBasePath, relativePath);
            if (!IsWithinBasePath(primaryStorageBasePath, filePath))
            {
                _logger.LogError($"UpdateQueueThread::AddItemToDeleteQueue - File path is outside the storage base path. " +
                    $"Could not add queue item with insertDate: {insertDate}, primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                return false;
            }
            // The stored path comes from SFPathUtils.CombineSFPath, not from the filePath checked
            // above.
            item.AddToItemBlob("filepath", SFPathUtils.CombineSFPath(primaryStorageBasePath, relativePath));

            // The loop stops at the first queue whose response carries an error; queues earlier in
            // the list keep the item already created in them.
            foreach (Queue queue in queues)
            {
                string response = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.sendQSvcRequest("createQItem", queue.id, item);
                if (ErrorInResponse(response))
                {
                    _logger.LogError($"UpdateQueueThread::AddItemToDeleteQueue - Error creating item in queue {queue.id} " +
                        $"with insertDate: {insertDate}, primaryStorageBasePath: {primaryStorageBasePath}, relativePath: {relativePath}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves both paths to full form and tests a case-insensitive prefix; appending a
        /// separator to the base keeps a sibling such as D:\store2 from matching the base D:\store.
        /// For example, base D:\store with ..\other\a.txt resolves to D:\other\a.txt and fails the
        /// check. An empty base resolves to the current directory.
        /// </summary>
        private static bool IsWithinBasePath(string basePath, string filePath)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            baseFull = Path.TrimEndingDirectorySeparator(baseFull) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only a non-empty list is cached, so a null or empty result makes the next item query the
        /// queue service again.
        /// </summary>
        private List<Queue> FetchDeleteQueueList()
        {
            if (_queueList != null && _queueList.Count > 0)
            {
                return _queueList;
            }

            string response = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.sendQSvcRequest("getqueue");
            object value = MeldaRix.Libraries.StorageCenter.QueueSvcHelpers.GetValuesFromJSON(response, "getqueues", "delete", out string errorResponse);
            _queueList = value as List<Queue>;

            _logger.LogInformation($"UpdateQueueThread::UpdateDeleteQueue - QueueSDK:getqueues(delete): " +
                $"_queueList.Count={_queueList?.Count}, errorResponse={errorResponse}");

            return _queueList;
        }

        /// <summary>
        /// Picks where the next run starts. With archive 100 and error 200, it resumes at 100, the
        /// earlier of the two. With archive 300 and error 200, it resumes at 200 until the retry
        /// count for 200 reaches RetryLimit, then moves on to 300. With only an archive timestamp,
        /// the retry count is cleared.
        /// </summary>
        private long GetNextLoopStartTicks()
        {
            if (_latestArchiveItemTimeStamp != TimeStampSentinelValue && _earliestErrorTimeStamp != TimeStampSentinelValue)
            {
                if (_latestArchiveItemTimeStamp < _earliestErrorTimeStamp)
                {
                    return _latestArchiveItemTimeStamp;
                }
                else
                {
                    // IncrementRetryCount compares against the start date this run began from,
                    // because Start stores the new start only after this method returns.
                    if (IncrementRetryCount(_earliestErrorTimeStamp) >= RetryLimit)
                    {
                        ResetRetryCount(); // this will allow the application to move to the next loop even when there is an error
                        _logger.LogWarning($"UpdateQueueThread::GetNextLoopStartTicks Retry limit reached for startTicks: {_earliestErrorTimeStamp}, " +
                            $"start time: {FormatDate(_earliestErrorTimeStamp)}. Reset retry count to 0");
                        return _latestArchiveItemTimeStamp;
                    }
                    else
                    {
                        return _earliestErrorTimeStamp;
                    }
                }
            }
            else if (_latestArchiveItemTimeStamp != TimeStampSentinelValue)
            {
                ResetRetryCount();
                return _latestArchiveItemTimeStamp;
            }
            else
            {
                // Will return TimeStampSentinelValue when are no items to process
                // If there is an error, it is possible the items are very old and should have been purged already. So purged items will be skipped
                return _earliestErrorTimeStamp;
            }
        }

        /// <summary>
        /// A blank or unparseable response counts as no error, so only an explicit Error flag fails
        /// the item.
        /// </summary>
        private bool ErrorInResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response)) { return false; }
            try
            {
                return SafeJsonConverter.Deserialize<MeldaRixApiResponse<object>>(response).Error;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "UpdateQueueThread::ErrorInResponse response: " + response);
                return false;
            }
        }

        /// <summary>
        /// Signs the full URL, query included, with OnPremise.Sign and appends the escaped
        /// signature as parameter h, so the signature covers every parameter before it.
        /// </summary>
        private static string GetSignedUri(string url, string secret, string queryParams = null)
        {
            string requestUrl = url;
            if (queryParams != null)
            {
                requestUrl = url + "?" + queryParams;
            }
            Uri uriToSign = new Uri(requestUrl);
            string signature = OnPremise.Sign(uriToSign, secret);

            StringBuilder sb = new StringBuilder();
            sb.Append(requestUrl)
                .Append("&")
                .Append(HttpUtility.UrlEncode("h"))
                .Append("=")
                .Append(Uri.EscapeDataString(signature));
            return sb.ToString();
        }

        private static string FormatDate(long ticks)
        {
            DateTime date = new DateTime(ticks);
            return date.ToString(DateTimeDisplayFormat);
        }

        private string GetAccountBasePath()
        {
            try
            {
                // Blocks synchronously on the async call. Any failure is logged and rethrown, so
                // items needing this path are not queued.
                var account = new MeldaRix.Libraries.StorageCenter.V3APIUtils.MeldaRixAuthService().GetMeldaRixClient().Accounts.GetPreferences().ExecuteAsync().ConfigureAwait(false);
                var accountResult = account.GetAwaiter().GetResult();
                // A null account path becomes empty, and IsWithinBasePath then checks the item
                // against the current directory.
                return accountResult.PrimaryStorageBasePath ?? string.Empty;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "UpdateQueueThread::GetAccountBasePath Exception");
                throw;
            }

            return string.Empty;
        }

        /// <summary>
        /// Counts repeated resumes at the same point: the stored count plus one when newStartTicks
        /// equals the stored StartDate, otherwise 0, and writes the result back. For example, a run
        /// that began at 200 with RetryCount 4 and fails again at 200 gets 5, which meets
        /// RetryLimit.
        /// </summary>
        public int IncrementRetryCount(long newStartTicks)
        {
            int retryCount = 0;
            long startTicks = _state.Value.StartDate.Ticks;
            if (startTicks == newStartTicks)
            {
                retryCount = _state.Value.RetryCount;
                retryCount += 1;
            }

            _state.TryUpdate(x => x.SetRetryCount(retryCount));

            _logger.LogInformation($"IncrementRetryCount - CurrentStartTicks: {startTicks}, newStartTicks: {newStartTicks}, updated retryCount: {retryCount}");

            return retryCount;
        }

        /// <summary>
        /// Cleared when the cursor moves past errors or the retry limit is hit, so a later error
        /// starts counting from zero.
        /// </summary>
        private void ResetRetryCount()
        {
            _state.TryUpdate(x => x.SetRetryCount(0));
        }
    }
}
