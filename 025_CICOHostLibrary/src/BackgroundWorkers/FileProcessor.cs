using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using CICOHostLibrary.PersistenceManager;
using CICOHostLibrary.SystemWrapper;

namespace CICOHostLibrary.BackgroundWorkers
{
    /// <summary>
    /// Process-wide singleton that queues folders whose orphan locks should be cleaned. A
    /// background loop drains the queue one folder at a time.
    /// </summary>
    public sealed class FileProcessor: IFileProcessor
    {
        private readonly Queue<string> _refreshQueue;
        private readonly MemoryCache _refreshQueueCache;
        private readonly EventWaitHandle _ewhRefreshList;
        private readonly ILockInfoFileManager _lockInfoFileManager;
        private readonly ILog Log = LogManager.GetLogger(typeof(FileProcessor));
        private static volatile FileProcessor _fileProcessor;
        private bool _endProcessing;
        private IApiUtil apiUtil;

        private FileProcessor(ILockInfoFileManager lockInfoFileManager = null, IApiUtil _apiUtil = null)
        {
            _endProcessing = false;
            _refreshQueue = new Queue<string>();
            // This cache mirrors the queue. It removes duplicates and expires entries after 300
            // seconds, and the expiry callback retries folders whose cleanup did not succeed.
            _refreshQueueCache = new MemoryCache("RefreshQueueCache");
            // AutoReset means each Set wakes one wait. The loop sets it again when more items
            // remain, so a burst of enqueues is not lost.
            _ewhRefreshList = new EventWaitHandle(false, EventResetMode.AutoReset);
            apiUtil = _apiUtil ?? new ApiUtil(new HttpClientService());
            _lockInfoFileManager = lockInfoFileManager ?? new LockInfoFileManager(new DnsService().GetLocalIpAddress(), new FileSystemWrapper(SzcConfiguration.GetInstance()), apiUtil, new LockedExecutionRegion());
        }
        // prevent errors between caller and callee work on seperate objects and hence deadlock will not happen in callee with lock
        private static object synchronize = new object();
        /// <summary>
        /// Arguments only take effect on the first call; later calls return the existing instance
        /// and ignore them.
        /// </summary>
        public static FileProcessor GetFileProcessor(ILockInfoFileManager lockInfoFileManager = null, IApiUtil apiUtil = null)
        {
            // Singleton thread safe methofd with double locking
            if (_fileProcessor == null)
            {
                lock (synchronize)
                {
                    if (_fileProcessor == null)
                    {
                        _fileProcessor = new FileProcessor(lockInfoFileManager, apiUtil);
                    }
                }
            }
            return _fileProcessor;
        }

        ~FileProcessor()
        {
            StopProcessing();
        }
        /// <summary>
        /// Setting the event wakes the loop so it can see the flag and exit instead of waiting
        /// forever.
        /// </summary>
        public void StopProcessing()
        {
            Log.Warn($"Stopping processing of Expired lock info");
            _endProcessing = true;
            _ewhRefreshList.Set();
        }

        public async Task<bool> ProcessRefreshAsync(string parentFolderPath)
        {
            return await Task.Run(() => EnqueueRefreshQueue(parentFolderPath));
        }

        public bool ProcessRefresh(string parentFolderPath)
        {
            return _lockInfoFileManager.CleanupAllPossibleOrphanLocksAsync(parentFolderPath).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns true both when the folder is queued and when it is already pending, and false
        /// only for an empty path or an exception.
        /// </summary>
        public bool EnqueueRefreshQueue(string parentFolderPath)
        {
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                Log.Error("ParentFolderPath passed is null or empty");
                return false;
            }
            Log.Debug($"Enter. parentFolderPath: {parentFolderPath}");
            try
            {
                var policy = new CacheItemPolicy
                {
                    AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(Constants.CLEANUP_INTERVAL),
                    RemovedCallback = QueueItemRemovalCallBack
                };

                // Check if its already present, Ideally it should not be as we stop processing of that file on dependency timeout
                if (_refreshQueueCache.Contains(parentFolderPath))
                {
                    Log.Debug($"Refresh queue already contains {parentFolderPath} ignoring the request");
                    return true;
                }

                var queueItem = new QueueItem(parentFolderPath);

                // Queue and cache are updated together under one lock so the loop never dequeues a
                // folder that has no cache entry yet.
                lock (_refreshQueue)
                {
                    _refreshQueue.Enqueue(parentFolderPath);
                    _refreshQueueCache.Set(parentFolderPath, queueItem, policy);
                }

                _ewhRefreshList.Set();
            }
            catch (Exception e)
            {
                Log.Error($"EnqueueRefreshQueue failed. Exception:{e}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// <para> Refreshes all the lock information present in the refreshQueue.
        /// </para>
        /// </summary>
        public void ProcessRefreshQueue()
        {
            Log.Info($"Entry - endProcessing: {_endProcessing}");

            // Runs until StopProcessing; each pass handles at most one folder.
            while (!_endProcessing)
            {
                Log.Debug("Waiting for queue item");
                _ewhRefreshList.WaitOne();

                string parentFolderPath;
                lock (_refreshQueue)
                {
                    // A wake-up can come with an empty queue, for example from StopProcessing or
                    // an earlier Set.
                    if (_refreshQueue.Count == 0)
                        continue;

                    parentFolderPath = _refreshQueue.Dequeue();
                    if (_refreshQueue.Count > 0)
                        _ewhRefreshList.Set();
                }

                Log.Debug($"Processing ParentFolderPath: {parentFolderPath}");
                bool result = ProcessRefresh(parentFolderPath);
                //read info from cache and update Processed depending on result
                QueueItem item = _refreshQueueCache[parentFolderPath] as QueueItem;
                if(item != null)
                {
                    item.Processed = result;
                    if (result)
                        _refreshQueueCache.Remove(parentFolderPath);
                }
            }
            Log.Info("Exit");
        }

        // This is CacheEntryRemovedCallback which is called when queue item is removed from refresh queue either as a result of processing or timeout or any other reason
        private void QueueItemRemovalCallBack(CacheEntryRemovedArguments arguments)
        {
            Log.Debug("Entry");
            // cast to queue item always succeed as we store QueueItem object in cache
            QueueItem queueItem = arguments.CacheItem?.Value as QueueItem;
            if(queueItem != null)
            {
                Log.Debug($"Called with Param[FilePath: {queueItem.FolderPath}]");
                if (!queueItem.Processed)
                {
                    //Enquee again so that we keep on refreshing till we are able to process successfully
                    // Purpose:
                    // In case some SZC is downm or not reachable. We keep on trying to refresh lock info of that after 300 seconds
                    // While that particular SZC is down, lockinfo in present machine will not have that locking info removed or refreshed till it is processed
                    // This was we can be within AllowedStalenessTime
                    EnqueueRefreshQueue(queueItem.FolderPath);
                }
            }
        }
    }
}
