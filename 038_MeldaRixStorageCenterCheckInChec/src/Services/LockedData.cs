using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Constants;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Shared.Authentication;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services
{
    /// <summary>
    /// Locked data service implementation.
    /// </summary>
    public class LockedData : ILockedData
    {
        /// <summary>
        /// The lock info list
        /// </summary>
        private readonly ConcurrentDictionary<string, LockInfo> _lockDictionary = new ConcurrentDictionary<string, LockInfo>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Holds one entry per locked path; each entry expires after 600 seconds and its removal
        /// callback decides whether the handle is released or the entry is re-armed.
        /// </summary>
        private readonly MemoryCache _fileHandleLockCache = new MemoryCache("FileHandleLockCache");

        private readonly ICicoList _cicoList;
        private readonly IAuthService _authService;
        private readonly ILogger<LockedData> _logger;

        public LockedData(ICicoList cicoList, IAuthService authService, ILogger<LockedData> logger)
        {
            _cicoList = cicoList ?? throw new ArgumentNullException(nameof(cicoList));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns true only when this call opened the file and registered it; a path that is
        /// already locked, in any letter case, returns false without opening the file again.
        /// </summary>
        public bool LockFile(RequestedFile requestedFile, CicoServiceOptions options)
        {
            return _authService.RunImpersonated(() =>
            {
                if (!_lockDictionary.ContainsKey(requestedFile.FilePath))
                {
                    // The handle is opened before the dictionary insert, so a lost TryAdd race
                    // leaves an open stream that the else branch has to deal with.
                    var stream = GainExclusiveAccess(requestedFile.FilePath);
                    var lockInfo = new LockInfo { Owner = requestedFile.Owner, FileStream = stream };

                    if (_lockDictionary.TryAdd(requestedFile.FilePath, lockInfo))
                    {
                        // The expiry entry is registered only after the lock is stored, so the
                        // removal callback always finds a dictionary entry to release.
                        AddFileHandleCallbackForCacheExpiry(requestedFile, options);
                        return true;
                    }
                    else
                    {
                        // We did a TryAdd but it failed, so close the handle this call opened.
                        lockInfo.Dispose();
                    }
                }
                // NOTE: At this point we already had a lockInfo present or we tried to add it
                //       and failed, so return false.
                return false;
            });
        }

        /// <summary>
        /// A null request returns null rather than throwing, and so does a path with no lock.
        /// </summary>
        public LockInfo GetLockInfo(RequestedFile requestedFile)
        {
            if (requestedFile == null)
            {
                return null;
            }

            _logger.LogDebug("Enter - RequestedFile: " + requestedFile.FilePath);

            return _lockDictionary.TryGetValue(requestedFile.FilePath, out var lockInfo) ? lockInfo : null;
        }

        /// <summary>
        /// Removing the dictionary entry first means only one caller disposes a given stream, even
        /// if two unlock at once.
        /// </summary>
        public bool UnlockFile(RequestedFile requestedFile)
        {
            // Remove it from the lockInfo list
            if (_lockDictionary.TryRemove(requestedFile.FilePath, out var lockInfo))
            {
                // Close the fileStream
                lockInfo?.Dispose();
                // Removing the cache entry raises the removal callback with reason Removed, which
                // the callback ignores, so an explicit unlock never re-arms the expiry.
                _fileHandleLockCache.Remove(requestedFile.FilePath);
                return true;
            }
            else
            {
                // Reached when the path was never locked or another caller has already removed it.
                _logger.LogError($"Could not unlock file. Lock present in dictionary: {_lockDictionary.ContainsKey(requestedFile.FilePath)}");
            }
            // Return false if the file could not be unlocked
            return false;
        }

        /// <summary>
        /// Paths differing only in case are one dictionary key, but directories are compared
        /// case-sensitively here, so the same folder spelled two ways appears twice.
        /// </summary>
        public HashSet<string> GetAllParentFolderPathLocked()
        {
            _logger.LogDebug("Enter");
            var result = new HashSet<string>();

            foreach (string lockPath in _lockDictionary.Keys)
            {
                // For a root path such as C:\ this yields null, which the set also accepts.
                var lockDirectoryPath = Path.GetDirectoryName(lockPath);
                result.Add(lockDirectoryPath);
            }
            _logger.LogDebug($"Returned total {result.Count} distinct parent folders containing lock-info files");
            return result;
        }

        /// <summary>
        /// Throws if the file is missing or another process holds a conflicting share, and the
        /// exception propagates out of LockFile.
        /// </summary>
        private FileStream GainExclusiveAccess(string fileName)
        {
            // Share.Read helps us check whether this file is still checked out at the time we attempt to unlock the file.
            return File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }

        /// <summary>
        /// Set replaces any existing entry for the path, so re-arming from the callback restarts
        /// the 600 seconds rather than adding a second timer.
        /// </summary>
        private void AddFileHandleCallbackForCacheExpiry(RequestedFile requestedFile, CicoServiceOptions options)
        {
            // Specify the cache item policy in order to have the concerned CacheEntryRemoved delegate
            CacheItemPolicy cip = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(CicoConstants.FILE_HANDLE_CALLBACK_INTERVAL_IN_SECONDS), // Cache the element for 600 seconds
                RemovedCallback = (arguments) => LockFileHandleMemCacheRemovalCallBack(arguments, options)
            };
            _fileHandleLockCache.Set(requestedFile.FilePath, requestedFile, cip);
        }

        /// <summary>
        /// Only expiry triggers work; Removed, Evicted and other reasons leave the lock as it is,
        /// because UnlockFile has already run or the entry went without expiring.
        /// </summary>
        private void LockFileHandleMemCacheRemovalCallBack(CacheEntryRemovedArguments arguments, CicoServiceOptions options)
        {
            _logger.LogDebug("Enter");

            var requestedFile = arguments.CacheItem?.Value as RequestedFile;
            if (requestedFile != null)
            {
                _logger.LogDebug($"LockFileHandleMemCacheRemovalCallBack: Called with Param[FilePath: {requestedFile.FilePath}, RemovedReason:{arguments.RemovedReason}]");
                if(arguments.RemovedReason == CacheEntryRemovedReason.Expired)
                {
                    // Check whether a checked out item is still present or not.
                    // If it's present, don't do anything..
                    // In case it's not present, close the file-handle and let it go.
                    if (_cicoList.GetCheckedOutItem(requestedFile.FilePath, options) == null)
                    {
                        // The item is no longer checked out, so the handle is closed and the
                        // dictionary entry is dropped.
                        _logger.LogDebug("Unlocking the file:[" + requestedFile.FilePath + "] handle as equivalent metadata is not available in the lockinfo cache to indicate file as checked out");
                        UnlockFile(requestedFile);
                    }
                    else
                    {
                        _logger.LogDebug("Callback:LockFileHandleMemCacheRemovalCallBack is added back to release file handle for filepath:" + requestedFile.FilePath + " as file's metadata is present in lockinfo cache");
                        // The item is still checked out, so the lock is kept for another 600
                        // seconds; this repeats until the item is checked in.
                        AddFileHandleCallbackForCacheExpiry(requestedFile, options);
                    }
                }
            }
        }

    }
}
