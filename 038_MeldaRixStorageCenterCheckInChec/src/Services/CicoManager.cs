using System.Runtime.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers;
using MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers;
using MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;
using MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Services
{
    /// <summary>
    /// Holds the lock state for files. It combines lock info files on disk, the shared checked-out
    /// list, and an in-memory cache that releases locks 24 hours after they were taken.
    /// </summary>
    public class CicoManager : ICicoManager
    {
        private CicoServiceOptions _options;
        private readonly IOptionsMonitor<CicoServiceOptions> _optionsMonitor;
        private readonly IConfigurationChangeTracker _optionsChangeTracker;

        // _lockMemCache cache needed for lock auto expiry. It autoremove after 24 hours if not manually removed.
        private readonly MemoryCache _lockMemCache = new("LockMemCache");

        private readonly IApiUtil _apiUtil;
        private readonly ICicoList _cicoList;
        private readonly ILockedData _lockedData;
        private readonly IDns _dnsService;
        private readonly IFileProcessor _fileProcessor;
        private readonly IFileSystemWrapper _fileSystemWrapper;
        private readonly ILockInfoFileManager _lockInfoFileManager;
        private readonly ILogger<CicoManager> _logger;

        public CicoManager(IOptionsMonitor<CicoServiceOptions> optionsMonitor,
            IConfigurationChangeTracker optionsChangeTracker,
            IApiUtil apiUtil,
            ICicoList cicoList,
            ILockedData lockedData,
            IDns dnsService,
            IFileProcessor fileProcessor,
            IFileSystemWrapper fileSystemWrapper,
            ILockInfoFileManager lockInfoFileManager,
            ILogger<CicoManager> logger)
        {
            _optionsChangeTracker = optionsChangeTracker ?? throw new ArgumentNullException(nameof(optionsChangeTracker));
            _apiUtil = apiUtil ?? throw new ArgumentNullException(nameof(apiUtil));
            _cicoList = cicoList ?? throw new ArgumentNullException(nameof(cicoList));
            _lockedData = lockedData ?? throw new ArgumentNullException(nameof(lockedData));
            _dnsService = dnsService ?? throw new ArgumentNullException(nameof(dnsService));
            _fileProcessor = fileProcessor ?? throw new ArgumentNullException(nameof(fileProcessor));
            _fileSystemWrapper = fileSystemWrapper ?? throw new ArgumentNullException(nameof(fileSystemWrapper));
            _lockInfoFileManager = lockInfoFileManager ?? throw new ArgumentNullException(nameof(lockInfoFileManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _optionsMonitor = optionsMonitor;
            // This keeps a snapshot of the options. OnOptionsChange replaces it only when the
            // service account or TempData4 changes.
            _options = _optionsMonitor.CurrentValue;
            _optionsChangeTracker.OnChange(OnOptionsChange);
        }

        /// <summary>
        /// Returns the lock item, or null with errorMessage set. If the same SFUserId already holds
        /// the lock, the existing item is returned unchanged. When temporarilyUnlocked is true, the
        /// ownership check is skipped and the item is relocked or moved.
        /// </summary>
        public CicoItem LockFile(RequestedFile requestedFile, bool temporarilyUnlocked, out string errorMessage)
        {
            errorMessage = null;
            CicoItem lockedItem = null;

            if (requestedFile is null)
            {
                errorMessage = "Requested file passed is null";
                _logger.LogError(errorMessage);
                return null;
            }

            _logger.LogDebug("LockFile - Entry " + requestedFile.FilePath);

            if (!requestedFile.Validate())
            {
                errorMessage = "Requested file passed is not valid (filepath or owner is null or empty)";
                _logger.LogError(errorMessage);
                return null;
            }


            // the LockInfo file is stored next to the locked file
            string foldername = Path.GetDirectoryName(requestedFile.FilePath);

            if (!_fileSystemWrapper.ServiceAccountHasReadWritePermission(
                    directoryPath: foldername,
                    options: _options))
            {
                errorMessage = "Please contact your administrator to resolve (error: service account must have read/write permissions).";
                return null;
            }

            lockedItem = _cicoList.GetCheckedOutItem(requestedFile.FilePath, _options);
            // For a temporary unlock the list entry still exists, so the owner check is skipped to
            // let that entry be locked again.
            if (!temporarilyUnlocked && lockedItem is not null)
            {
                if (lockedItem.SFUserId == requestedFile.SFUserId)
                {
                    // user has already locked the file, don't need to do anything
                    return lockedItem;
                }
                else
                {
                    errorMessage = "This file is checked out by " + lockedItem.LockOwner + ".";
                    _logger.LogError(errorMessage);
                    return null;
                }
            }

            if (!_lockedData.LockFile(requestedFile, _options))
            {
                errorMessage = "Failed to lock";
                _logger.LogError(errorMessage);
                return null;
            }

            if (temporarilyUnlocked)
            {
                if (!string.IsNullOrEmpty(requestedFile.OldFilePath))
                {
                    lockedItem = _cicoList.MoveCheckedOutItem(requestedFile, _options);
                }
                else
                {
                    lockedItem = _cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.Locked, _options);
                }
            }
            else
            {
                lockedItem = _cicoList.AddCheckedOutItem(requestedFile.FilePath, requestedFile.Owner, requestedFile.SFUserId, _options);
            }

            // The list entry could not be written, so the lock just taken is released. This keeps
            // the file lock and the list from disagreeing.
            if (lockedItem == null)
            {
                _lockedData.UnlockFile(requestedFile);
                return null;
            }

            // The expiry is counted from the item's LockedTime, not from the current time. Because
            // of this, a relock after a temporary unlock keeps the original 24-hour deadline.
            AddCallbackForCacheExpiry(requestedFile, lockedItem.LockedTime);

            return lockedItem;
        }


        /// <summary>
        /// Remove the lock from the given file
        /// </summary>
        /// <param name="requestedFile"></param>
        /// <param name="temporaryUnlock"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool UnlockFile(RequestedFile requestedFile, bool temporaryUnlock, out string errorMessage)
        {
            errorMessage = null;
            if (requestedFile is null)
            {
                errorMessage = "Null argument";
                _logger.LogError(errorMessage);
                return false;
            }

            _logger.LogDebug("UnlockFile - Entry " + requestedFile.FilePath);

            if (!requestedFile.Validate())
            {
                errorMessage = "Invalid RequestedFile Argument";
                _logger.LogError(errorMessage);
                return false;
            }

            string foldername = Path.GetDirectoryName(requestedFile.FilePath);
            if (!_fileSystemWrapper.ServiceAccountHasReadWritePermission(
                    directoryPath: foldername,
                    options: _options))
            {
                errorMessage = "Please contact your administrator to resolve (error: service account must have read/write permissions).";
                return false;
            }

            // The local lock info file is checked first. The checked-out list is used only when
            // this lookup finds nothing.
            LockInfo foundLockInfo = _lockedData.GetLockInfo(requestedFile);

            if (foundLockInfo is not null)
            {
                // Ownership is compared by Owner name here, while LockFile compares by SFUserId.
                if (foundLockInfo.Owner != requestedFile.Owner)
                {
                    _logger.LogError("UnlockFile - User do not have permission to remove the lock");
                    _logger.LogDebug("Error: File locked by " + foundLockInfo.Owner + ". But unlock request made by " + requestedFile.Owner);
                    return false;
                }

                if (_lockedData.UnlockFile(requestedFile))
                {
                    // The expiry entry is removed only after a successful unlock. This removal
                    // still fires the removal callback, but with a reason other than Expired, so
                    // no second unlock happens.
                    _lockMemCache.Remove(requestedFile.FilePath);
                }
                else
                {
                    errorMessage = "Could not unlock file";
                    return false;
                }

                // A temporary unlock keeps the list entry with status TemporarilyUnlocked so it
                // can be relocked later. A full unlock removes the entry.
                if (temporaryUnlock)
                {
                    return _cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.TemporarilyUnlocked, _options) is not null;
                }
                else
                {
                    _cicoList.RemoveCheckedOutItem(requestedFile.FilePath, _options);
                }

                _logger.LogDebug("UnlockFile - unlock succeeded for " + requestedFile.FilePath);
                return true;
            }

            // If the lock info was not found, see if the cache contains the file as being locked either because it was locked recently
            // or because it was locked by another instance of the service.
            CicoItem foundCacheItem = _cicoList.GetCheckedOutItem(requestedFile.FilePath, _options);

            if (foundCacheItem is not null)
            {
                // The item was recorded by this server but has no lock info file here, so only the
                // list entry needs clearing.
                if (foundCacheItem.Ip == _dnsService.GetLocalIpAddress())
                {
                    if (temporaryUnlock)
                    {
                        return _cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.TemporarilyUnlocked, _options) is not null;
                    }
                    else
                    {
                        _cicoList.RemoveCheckedOutItem(requestedFile.FilePath, _options);
                    }

                    _logger.LogDebug("File was not locked so cleared Cache for " + requestedFile.FilePath);
                    return true;
                }
                else
                {
                    // This case is if we locked it in another instance of the service
                    // So we need to send a message to the other service to release the lock, so we know it is released
                    if (foundCacheItem.LockOwner == requestedFile.Owner)
                    {
                        _logger.LogDebug("Trying to release lock held by remote SZC (" + foundCacheItem.LockInfoFileFullPath + ")");
                        // The other server has to release its lock before anything changes here.
                        // If that request fails, the list is left untouched.
                        if (_apiUtil.MakeReleaseLockRequestAsync(foundCacheItem).ExecuteSync())
                        {
                            if (temporaryUnlock)
                            {
                                foundCacheItem.UpdateStatus(CicoItemStatus.TemporarilyUnlocked);
                                // For a temporary unlock the item is recorded on this server, so a
                                // later relock finds it here.
                                if (!_cicoList.AddLockInfoToThisSzc(foundCacheItem, _options))
                                {
                                    _logger.LogError($"Couldn't Persist the cicoItem in file and cache, released from other machine" +
                                        $"[IP:{foundCacheItem.Ip}, FilePath:{foundCacheItem.GetFullPath}] requested Owner: {requestedFile.Owner}");
                                    return false;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            _logger.LogError("Couldn't release the lock held by other SZC");
                            return false;
                        }
                    }
                    else
                    {
                        _logger.LogError("UnlockFile-From cache - User do not have permission to remove the lock");
                        _logger.LogDebug("Trying to remove file locked by " + foundCacheItem.LockOwner + " by " + requestedFile.Owner);
                        return false;
                    }
                }
            }

            // Neither the Lock info file nor the cache note it as locked, just return that it is unlocked
            errorMessage = "File was not locked";
            // Unlocking a file that is not locked counts as success. errorMessage is set only to
            // give information.
            return true;
        }

        /// <summary>
        /// Returns the locks recorded for this folder only, without subfolders. It also queues a
        /// refresh of the folder, whose results show up in later calls rather than this one.
        /// </summary>
        public Dictionary<string, LockedFileInfo> GetListOfLockedFile(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                _logger.LogError("folderPath is null or empty");
                throw new ArgumentException("FolderPath is null or empty");
            }

            Dictionary<string, LockedFileInfo> resultMap = _cicoList.GetCheckedOutMapForFolder(folderPath, _options);

            // Enqueue folder path for ad-hoc refresh
            _fileProcessor.EnqueueRefreshQueue(folderPath, _options);

            return resultMap;
        }

        /// <summary>
        /// This is all or nothing. Every lock in the folder tree must belong to username. If any
        /// unlock fails, the files already unlocked are relocked and null is returned with
        /// OperationFailed.
        /// </summary>
        public Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath, string username, out CicoStatusCode statusCode)
        {
            if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty((username)))
            {
                _logger.LogError("folderPath or username is null or empty");
                statusCode = CicoStatusCode.ParameterError;
                return null;
            }
            else if (!_fileSystemWrapper.DirectoryExists(folderPath, _options))
            {
                _logger.LogError("Directory " + folderPath + " does not exist");
                statusCode = CicoStatusCode.OperationNotRequired;
                return null;
            }

            _logger.LogDebug("Enter - FolderPath: " + folderPath + " , Username: " + username);

            // Get a list of all locked files under the input folder path
            var lockedFiles = CheckOwnerAndFetchLockInfo(folderPath, username, _options);

            // Null from the check means another user holds a lock. An empty dictionary means
            // nothing was locked, which counts as success.
            if (lockedFiles is null)
            {
                // A lock is held by another user, so return the failure code
                statusCode = CicoStatusCode.Unauthorized;
                return null;
            }
            else if (lockedFiles.Count == 0)
            {
                _logger.LogWarning("There were no files locked in the folder " + folderPath);
                statusCode = CicoStatusCode.Success;
                return lockedFiles;
            }

            // Unlock all of the files and generate a list of RequestedFile objects that describe the unlocks so we can
            // try to relock them in case not all of them unlock successfully
            List<RequestedFile> unlockedFiles = UnlockFiles(lockedFiles);

            // UnlockFiles stops at the first failure, so fewer results means the rest were never
            // attempted.
            if (lockedFiles.Count != unlockedFiles.Count)
            {
                _logger.LogError($"Only {unlockedFiles.Count} could be unlocked out of {lockedFiles.Count}. Re-locking the unlocked files");

                // Go through all the files we unlocked because in some way unexpected way not everything was observed to unlock
                // so we lock all the unlocked files now.
                foreach (RequestedFile relockFile in unlockedFiles)
                {
                    // temporarilyUnlocked is true so the TemporarilyUnlocked list entries left by
                    // UnlockFiles are relocked instead of being treated as held by someone else.
                    var lockedItem = LockFile(relockFile, true, out string errorMessage);
                    if (lockedItem == null)
                    {
                        _logger.LogError("Failed to lock " + relockFile.FilePath + ", Error :" + errorMessage);
                    }
                }

                statusCode = CicoStatusCode.OperationFailed;

                // Can't guarantee all the unlocked files are relocked, so we return null data
                return null;
            }
            else
            {
                _logger.LogDebug("Exit");

                statusCode = CicoStatusCode.Success;

                return lockedFiles;
            }
        }

        public LockedFileInfo GetLockFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                _logger.LogError("Invalid file path");
                return null;
            }

            _logger.LogDebug($"GetLockFile called with params[FilePath: {filePath}]");

            var cicoItem = _cicoList.GetCheckedOutItem(filePath, _options);
            if (cicoItem == null) { return null; }

            return new LockedFileInfo
            {
                FilePath = filePath,
                UserName = cicoItem.LockOwner,
                UserId = cicoItem.SFUserId,
                LockedTime = cicoItem.LockedTime
            };
        }


        /// <summary>
        /// Removes all locked info files from all parent folders
        /// </summary>
        public void RemoveAllLockInfoFiles()
        {
            RemoveAllLockInfoFilesInternal(_options);
        }


        /// <summary>
        /// Get a list of all locked files under the input folder path to be unlocked
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="username"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        private Dictionary<string, LockedFileInfo> CheckOwnerAndFetchLockInfo(string folderPath, string username, CicoServiceOptions options)
        {
            _logger.LogDebug("Enter - FolderPath: " + folderPath + " , Username: " + username);

            Dictionary<string, LockedFileInfo> lockedFileInfos = new();
            // Get sub directories
            var subDirectories = _fileSystemWrapper.GetAllChildDirectories(folderPath, _options);

            // Add the input folder path
            subDirectories.Add(folderPath);

            // Check each folder for locked files
            foreach (var subDirectory in subDirectories)
            {
                foreach (var item in _cicoList.GetCheckedOutMapForFolder(subDirectory, options))
                {
                    // Input validation step to make sure the username is the same for all locked files
                    if (!username.Equals(item.Value.UserName))
                    {
                        _logger.LogError($"Lock for file {item.Value.FilePath} is held by {item.Value.UserName}. " +
                            $"Locks can not be released by {username}");
                        return null;
                    }

                    // Dictionary.Add throws if the same key appears under two folders.
                    lockedFileInfos.Add(item.Key, item.Value);
                }
            }

            return lockedFileInfos;
        }

        /// <summary>
        /// Unlocks all input files. In case of a failure, simply returns the list of files unlocked. Calling methods need to check the difference
        /// between the input and output to determine whether unlocking was entirely successful
        /// </summary>
        /// <param name="lockedFileInfos"></param>
        /// <returns></returns>
        private List<RequestedFile> UnlockFiles(Dictionary<string, LockedFileInfo> lockedFileInfos)
        {
            // Unlocks are temporary, so the list entries survive for a relock. The result keeps
            // the input order up to the first failure.
            List<RequestedFile> unlockedFiles = new List<RequestedFile>();
            foreach (var lockedFile in lockedFileInfos.Values)
            {
                // Only path, owner and user id are copied. This is enough for UnlockFile, and for
                // LockFile if a relock is needed.
                RequestedFile requestedFile = new RequestedFile(null)
                {
                    FilePath = lockedFile.FilePath,
                    Owner = lockedFile.UserName,
                    SFUserId = lockedFile.UserId
                };

                // Attempt to unlock, and keep track of successfully unlocked files
                if (!UnlockFile(requestedFile, true, out string message))
                {
                    _logger.LogError("Could not release lock for file " + requestedFile.FilePath + " , errorMessage: " + message);
                    break;
                }

                unlockedFiles.Add(requestedFile);
            }
            return unlockedFiles;
        }

        /// <summary>
        /// Add callback to the cache with initial lock item. The callback will be called on expiry of the time.
        /// </summary>
        /// <param name="requestedFile"></param>
        /// <param name="lockedTime"></param>
        private void AddCallbackForCacheExpiry(RequestedFile requestedFile, DateTime lockedTime)
        {
            // Example: a lock taken at 09:00 expires at 09:00 the next day. The expiry time is
            // also stored on the request for logging.
            var unlockTime = lockedTime.AddHours(24);
            var policy = new CacheItemPolicy()
            {
                AbsoluteExpiration = unlockTime,
                RemovedCallback = LockMemCacheRemovalCallBack
            };

            requestedFile.LockExpiryTime = unlockTime;
            // Set replaces any earlier entry for the same path and resets its expiry.
            _lockMemCache.Set(requestedFile.FilePath, requestedFile, policy);
        }

        /// <summary>
        /// This expiry callback specifying the action that should be taken when
        /// the absolute or sliding expiration time value passed. will unlock file
        /// </summary>
        /// <param name="arguments"></param>
        private void LockMemCacheRemovalCallBack(CacheEntryRemovedArguments arguments)
        {
            _logger.LogDebug("Enter");

            if (arguments.CacheItem?.Value is RequestedFile lockedItem)
            {
                _logger.LogDebug($"LockMemCacheRemovalCallBack: Called with Param [FilePath: {lockedItem.FilePath}, RemovedReason:{arguments.RemovedReason}]");

                // Only a real expiry triggers the unlock. Removals from UnlockFile come with a
                // different reason and are ignored here.
                if (arguments.RemovedReason == CacheEntryRemovedReason.Expired)
                {
                    // Call UnlockFile
                    _logger.LogDebug($"LockExpiryTime: {lockedItem.LockExpiryTime} , CurrentUtcTime: {DateTimeOffset.UtcNow}");
                    // The unlock is a full one, so the list entry is removed as well.
                    UnlockFile(lockedItem, false, out _);
                }
            }
        }


        /// <summary>
        /// Concurent call to removes all locked info files from all parent folders
        /// </summary>
        /// <param name="options"></param>
        private void RemoveAllLockInfoFilesInternal(CicoServiceOptions options)
        {
            _logger.LogInformation($"{nameof(RemoveAllLockInfoFilesInternal)} Enter");
            try
            {
                // Each folder's lock info file is removed. Errors are logged and swallowed, so
                // callers always continue.
                var parentFolderPaths = _lockedData.GetAllParentFolderPathLocked();

                Parallel.ForEach(parentFolderPaths,
                            new ParallelOptions() { MaxDegreeOfParallelism = 10 },
                            (path) =>
                            {
                                // The returned task is not awaited, so ForEach may finish before
                                // the removals complete.
                                _lockInfoFileManager.RemoveLockInfoFileAsync(path, options);
                            });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Could not remove all locked info files.");
                return;
            }
        }

        /// <summary>
        /// Callback which is called when the Options file changes.
        /// </summary>
        private void OnOptionsChange()
        {
            try
            {
                var newOptions = _optionsMonitor.CurrentValue;

                // Only a change to the service account or TempData4 clears the lock info files.
                // Any other change does not replace the snapshot.
                if (_options.ServiceAccountDomain != newOptions.ServiceAccountDomain
                    || _options.ServiceAccountUserName != newOptions.ServiceAccountUserName
                    || _options.TempData4 != newOptions.TempData4)
                {
                    _logger.LogInformation("Updated options are detected");
                    // The files are removed with the old options, before the swap, while the old
                    // account is still the one in use.
                    RemoveAllLockInfoFilesInternal(_options);
                    _options = newOptions;
                    _logger.LogInformation("Options are updated");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, message: "Failed update options in process");
            }
        }
    }
}
