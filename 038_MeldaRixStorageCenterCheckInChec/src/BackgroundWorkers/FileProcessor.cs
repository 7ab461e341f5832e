/*
 * Schedules orphan-lock cleanups per parent folder, keeping at most one cache entry per folder at
 * a time. EnqueueRefreshQueue records a QueueItem in a MemoryCache keyed by folder path, which
 * expires after CLEANUP_INTERVAL_IN_SECONDS (300 s), and hands a BackgroundTask to
 * IBackgroundTaskQueue. When the task runs, ProcessRefreshQueue calls
 * CleanupAllPossibleOrphanLocksAsync and stores the result on the cached item. When the entry
 * expires, QueueItemRemovalCallBack re-enqueues the folder if its cleanup did not succeed, up to
 * three times.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.CheckInCheckOutService.Constants;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    /// <summary>
    /// Returns false for an empty path or a failure while scheduling; returns true when queued or
    /// already pending.
    /// </summary>
    public interface IFileProcessor
    {
        bool EnqueueRefreshQueue(string parentFolderPath, CicoServiceOptions options);
    }

    public class FileProcessor : IFileProcessor
    {
        private readonly IBackgroundTaskQueue _backgroundTaskQueue;
        private readonly ILockInfoFileManager _lockInfoFileManager;
        private readonly ILogger<FileProcessor> _logger;
        /// <summary>
        /// Guards the check-then-set on the cache and changes to QueueItem fields, which the worker
        /// and the expiry callback reach from other threads.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// Entries serve both as the set of pending folders and as the retry record.
        /// </summary>
        private readonly MemoryCache _refreshQueueCache = new MemoryCache("RefreshQueueCache");
        public FileProcessor(
            IBackgroundTaskQueue backgroundTaskQueue,
            ILockInfoFileManager lockInfoFileManager,
            ILogger<FileProcessor> logger)
        {
            _backgroundTaskQueue = backgroundTaskQueue ?? throw new ArgumentNullException(nameof(backgroundTaskQueue));
            _lockInfoFileManager = lockInfoFileManager ?? throw new ArgumentNullException(nameof(lockInfoFileManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool EnqueueRefreshQueue(string parentFolderPath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                _logger.LogError($"ParentFolderPath passed is null or empty");
                return false;
            }

            _logger.LogDebug("EnqueueRefreshQueue Enter. parentFolderPath: " + parentFolderPath);

            try
            {
                // The entry lives 300 seconds from now; the callback captures options so a retry
                // uses the same settings.
                var cacheItemPolicy = new CacheItemPolicy
                {
                    AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(CicoConstants.CLEANUP_INTERVAL_IN_SECONDS),
                    RemovedCallback = (arguments) =>
                    {
                        QueueItemRemovalCallBack(arguments, options);
                    }
                };

                BackgroundTask backgroundTask;

                // Contains and Set run under one lock, so two callers for the same folder cannot
                // both schedule work.
                lock (_lockObj)
                {
                    // A folder that is pending, or finished but not yet expired, counts as success
                    // without queuing again.
                    if (_refreshQueueCache.Contains(parentFolderPath))
                    {
                        _logger.LogDebug($"Refresh queue already contains {parentFolderPath} ignoring the request");
                        return true;
                    }

                    backgroundTask = new BackgroundTask
                    {
                        WorkItem = async cancelToken =>
                            {
                                // The closure captures folder and options; the worker supplies the
                                // cancellation token.
                                await ProcessRefreshQueue(parentFolderPath, options, cancelToken);
                        },
                        WorkItemId = Guid.NewGuid().ToString()
                    };

                    // The item stores the work id so log lines can tie the cache entry to the
                    // queued task.
                    var queueItem = new QueueItem
                    {
                        FolderPath = parentFolderPath,
                        WorkItemId = backgroundTask.WorkItemId
                    };

                    _refreshQueueCache.Set(parentFolderPath, queueItem, cacheItemPolicy);
                }

                // Queueing is awaited synchronously outside the lock, so a full queue does not
                // hold up a running cleanup that records its result.
                _backgroundTaskQueue.QueueBackgroundWorkItemAsync(backgroundTask).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError($"{nameof(EnqueueRefreshQueue)} failed. Exception:{ex}");
                return false;
            }

            return true;
        }

        private async Task ProcessRefreshQueue(string parentFolderPath, CicoServiceOptions options, CancellationToken cancellationToken)
        {
            _logger.LogDebug("ProcessRefreshQueue Entry");

            // A task run after cancellation does nothing and leaves the cache item untouched.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _logger.LogInformation($"Processing ParentFolderPath: " + parentFolderPath);
            var result = await _lockInfoFileManager.CleanupAllPossibleOrphanLocksAsync(parentFolderPath, options);

            lock (_lockObj)
            {
                // The entry may already have expired and been removed, in which case the result is
                // dropped.
                var qItem = _refreshQueueCache[parentFolderPath] as QueueItem;
                if (qItem != null)
                {
                    qItem.Processed = result;
                    _logger.LogInformation($"qItem result [{nameof(qItem.FolderPath)}: {qItem.FolderPath}, {nameof(qItem.WorkItemId)}]: {qItem.WorkItemId}]: {result}");
                }
            }
            _logger.LogDebug("ProcessRefreshQueue Exit");
        }

        /// <summary>
        /// Runs whenever an entry leaves the cache, including on expiry; a retry happens only when
        /// Processed is false and Retries is below 3.
        /// </summary>
        private void QueueItemRemovalCallBack(CacheEntryRemovedArguments arguments, CicoServiceOptions options)
        {
            _logger.LogDebug("QueueItemRemovalCallBack Entry");

            QueueItem retryItem = null;
            lock (_lockObj)
            {
                // CacheItem may be null; any value that is not a QueueItem is ignored.
                if (arguments.CacheItem?.Value is QueueItem item)
                {
                    _logger.LogDebug($"Called with Param[{nameof(item.FolderPath)}: {item.FolderPath}, {nameof(item.WorkItemId)}: {item.WorkItemId}]");
                    if (item.Processed == false && item.Retries < 3)
                    {
                        item.Retries++;
                        retryItem = item;
                    }
                }
            }

            // EnqueueRefreshQueue creates a fresh QueueItem without the count, so Retries is
            // copied over. Example: successive failed expiries raise it to 1, 2 and 3, and the
            // fourth expiry does not re-enqueue.
            if (retryItem != null && EnqueueRefreshQueue(retryItem.FolderPath, options) && _refreshQueueCache[retryItem.FolderPath] is QueueItem requeuedItem)
            {
                lock (_lockObj)
                {
                    requeuedItem.Retries = retryItem.Retries;
                }
            }
        }
    }
}
