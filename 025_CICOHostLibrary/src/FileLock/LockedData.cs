/*
 * Holds the open file handles that enforce locks on disk, keyed by file path and, by default,
 * without regard to case. Locking opens the file for read-write while others may only read, stores
 * the handle with its owner, and starts a 600-second cache timer for the path. When the timer
 * expires, the handle is closed unless the check-out list still reports the file, in which case
 * the timer starts again. Unlocking removes the handle, closes it and cancels the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Timers;
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using log4net;

namespace CICOHostLibrary.FileLock
{
    public class LockedData : ILockedData
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LockedData));

        private readonly ConcurrentDictionary<string, LockInfo> _lockDictionary;
        private readonly MemoryCache _fileHandleLockCache;
        private readonly ICicoList _cicoList;

        public LockedData(ICicoList cicoList, ConcurrentDictionary<string, LockInfo>? lockInfo = null)
        {
            _cicoList = cicoList;
            // An injected dictionary keeps its own comparer; the default one treats C:\A.txt and
            // c:\a.txt as the same key.
            _lockDictionary = lockInfo ?? new ConcurrentDictionary<string, LockInfo>(StringComparer.InvariantCultureIgnoreCase);
            _fileHandleLockCache = new MemoryCache("FileHandleLockCache");
        }

        public bool LockFile(RequestedFile requestedFile)
        {
            // Returns false when any owner already holds the path. Exceptions from File.Open, such
            // as a missing file or a sharing conflict, reach the caller.
            if (!_lockDictionary.ContainsKey(requestedFile.FilePath))
            {
                FileStream fs = GainExclusiveAccess(requestedFile.FilePath);
                LockInfo lockInfo = new LockInfo() { Owner = requestedFile.Owner, FileStream = fs };
                // Another caller can add the same path between the check and here; the caller that
                // loses closes the handle it just opened and returns false.
                if (_lockDictionary.TryAdd(requestedFile.FilePath, lockInfo))
                {
                    AddFileHandleCallbackForCacheExpiry(requestedFile);
                    return true;
                }
                else //close the handle this call opened if tryAdd fails
                {
                    lockInfo.Dispose();
                }
            }
            return false;
        }

        public LockInfo? GetLockInfo(RequestedFile? requestedFile)
        {
            if (requestedFile == null) { return null; }

            log.Debug($"Enter - RequestedFile: {requestedFile.FilePath}");
            LockInfo? pathInfo = null;
            if (_lockDictionary.TryGetValue(requestedFile.FilePath, out pathInfo))
            {
                return pathInfo;
            }
            return null;
        }

        public bool UnlockFile(RequestedFile requestedFile)
        {
            if (_lockDictionary.TryRemove(requestedFile.FilePath, out LockInfo? lockInfo))
            {
                lockInfo?.Dispose();
                _fileHandleLockCache.Remove(requestedFile.FilePath);
                return true;
            }
            else //file was not yet locked or was removed
            {
                // Reached when the path was never locked or another call already unlocked it, for
                // instance the expiry callback.
                log.Error($"Could not unlock file. Lock present in dictionary: {_lockDictionary.ContainsKey(requestedFile.FilePath)}");
            }
            return false;
        }

        public HashSet<string> GetAllParentFolderPathLocked()
        {
            log.Debug("Enter");
            HashSet<string> lockedParentFoldersForLockInfoFiles = new HashSet<string>();

            // Yields the distinct folders of all locked paths: C:\x\a.doc and C:\x\b.doc give the
            // single entry C:\x.
            foreach (string lockedFile in _lockDictionary.Keys)
            {
                string? parentFolder = Path.GetDirectoryName(lockedFile);
                lockedParentFoldersForLockInfoFiles.Add(parentFolder);
            }
            log.Debug($"Returned total {lockedParentFoldersForLockInfoFiles.Count} distinct parent folders containing lock-info files");
            return lockedParentFoldersForLockInfoFiles;
        }

        /// <summary>
        /// FileShare.Read lets other processes open the file for reading but blocks writers for as
        /// long as the handle stays open.
        /// </summary>
        private FileStream GainExclusiveAccess(string fileName) =>
            File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);


        /// <summary>This method adds a callback to be called after the expiration of the cache,
        /// this callback is used to release the FileStream which is keeping up the exclusive AccessFile
        /// which would prevent other users from viewing the file in preview </summary>
        private void AddFileHandleCallbackForCacheExpiry(RequestedFile requestedFile)
        {
            CacheItemPolicy cacheItemPolicy = new CacheItemPolicy()
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(Constants.FILE_HANDLE_CALLBACK_INTERVAL),
                RemovedCallback = LockFileHandleMemCacheRemovalCallBack
            };
            // The RequestedFile itself is stored as the cache value so the callback can recover
            // its path; Set replaces any earlier entry, leaving one pending timer per path.
            _fileHandleLockCache.Set(requestedFile.FilePath, requestedFile, cacheItemPolicy);
        }

        private void LockFileHandleMemCacheRemovalCallBack(CacheEntryRemovedArguments arguments)
        {
            log.Debug("Enter");
            RequestedFile? requestedFile = arguments.CacheItem?.Value as RequestedFile;
            if (requestedFile != null)
            {
                log.Debug($"LockFileHandleMemCacheRemovalCallBack: Called with Param[FilePath: {requestedFile.FilePath}, RemovedReason:{arguments.RemovedReason}]");

                // Only expiry acts; entries removed by UnlockFile also reach this callback and are
                // skipped, so no timer is restarted.
                if (arguments.RemovedReason == CacheEntryRemovedReason.Expired)
                {
                    if (_cicoList.GetCheckedOutItem(requestedFile.FilePath) == null)
                    {
                        log.Debug("Unlocking the file:[" + requestedFile.FilePath + "] handle as equivalent metadata is not available in the lockinfo cache to indicate file as checked out");
                        UnlockFile(requestedFile);
                    }
                    else
                    {
                        log.Debug("Callback:LockFileHandleMemCacheRemovalCallBack is added back to release file handle for filepath:" + requestedFile.FilePath + " as file's metadata is present in lockinfo cache" );
                        AddFileHandleCallbackForCacheExpiry(requestedFile);
                    }
                }
            }
        }
    }

    public class LockInfo : IDisposable
    {
        public string? Owner { get; set; }
        public FileStream? FileStream { get; set; }

        #region Dispose

        ~LockInfo()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nulling the stream makes repeated Dispose calls harmless; the finalizer covers a
        /// LockInfo dropped without Dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            FileStream?.Dispose();
            FileStream = null;
        }
        #endregion

    }

}
