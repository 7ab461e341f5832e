using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.BackgroundWorkers;
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Common;
using CICOHostLibrary.FileLock;
using CICOHostLibrary.Model;
using CICOHostLibrary.PersistenceManager;
using CICOHostLibrary.Resources;
using CICOHostLibrary.SystemWrapper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;


namespace CICOHostLibrary
{
    /// <summary>
    /// This class is the intermediatory between WCF service and rest of the classes
    /// </summary>
    public class CicoManager : ICicoManager
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(CicoManager));
        private static object synchronize = new Object();
        private readonly CicoCache.ICicoList cicoList;
        private readonly FileLock.ILockedData lockedData;
        private readonly MemoryCache lockMemCache;
        private readonly BackgroundWorkers.IFileProcessor fileProcessor;
        private readonly IFileSystemWrapper fileSystemWrapper;
        private readonly ILockInfoFileManager lockInfoFileManager;
        private readonly ApiHelpers.IApiUtil apiUtil;
        /// <summary>
        /// Volatile so the double-checked lock in GetInstance never hands out a partly built
        /// instance.
        /// </summary>
        static volatile CicoManager instance;
        private readonly SystemWrapper.IDns dnsService;

        #region Constructors

        /// <summary>
        /// Private since singleton
        /// </summary>
        private CicoManager(
            ApiHelpers.IApiUtil _apiUtil = null,
            CicoCache.ICicoList _cicoList = null,
            FileLock.ILockedData _lockedData = null,
            BackgroundWorkers.IFileProcessor _fileProcessor = null,
            ILockInfoFileManager _lockInfoFileManager = null,
            SystemWrapper.IDns _dnsService = null,
            ISzcConfiguration _szcConfiguration = null,
            IFileSystemWrapper _fileSystemWrapper = null)
        {
            // The dependencies are built in this order because each later default takes an earlier
            // one as input: cicoList needs apiUtil, lockedData needs cicoList, and the lock info
            // file manager needs the local IP, fileSystemWrapper and apiUtil.
            _szcConfiguration = _szcConfiguration ?? SzcConfiguration.GetInstance();
            this.apiUtil    = _apiUtil   ?? new ApiUtil(new HttpClientService(), _szcConfiguration);
            this.cicoList   =  _cicoList  ?? new CicoList(_szcConfiguration, apiUtil);
            this.lockedData =  _lockedData ?? new LockedData(cicoList);
            // This in-memory cache drives only the 24-hour expiry callbacks and is lost on
            // restart, so expiry timers for locks taken before a restart are not re-armed here.
            this.lockMemCache = new MemoryCache("LockMemCache");
            this.fileProcessor = _fileProcessor ?? FileProcessor.GetFileProcessor();
            this.fileSystemWrapper = _fileSystemWrapper ?? new FileSystemWrapper(_szcConfiguration);
            this.dnsService = _dnsService ?? new DnsService();
            this.lockInfoFileManager = _lockInfoFileManager ?? new LockInfoFileManager(this.dnsService.GetLocalIpAddress(), this.fileSystemWrapper, this.apiUtil);
        }

        /// <summary>
        /// Returns the single instance, creating it on first use.
        /// </summary>
        /// <returns></returns>
        public static ICicoManager GetInstance(
            ApiHelpers.IApiUtil apiUtil = null,
            CicoCache.ICicoList cicoList = null,
            FileLock.ILockedData lockedData = null,
            BackgroundWorkers.IFileProcessor fileProcessor = null,
            ILockInfoFileManager lockInfoFileManager = null,
            SystemWrapper.IDns dnsService = null,
            ISzcConfiguration szcConfiguration = null,
            IFileSystemWrapper fileSystemWrapper = null)
        {
            // The arguments only take effect on the first call that creates the instance; every
            // later call ignores them and returns the existing one.
            if (instance == null)
            {
                lock (synchronize)
                {
                    if (instance == null)
                    {
                        instance = new CicoManager(apiUtil, cicoList, lockedData, fileProcessor, lockInfoFileManager, dnsService, szcConfiguration, fileSystemWrapper);
                        log.Info($"Created instance of CicoManager");
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// This should only be used for unit tests
        /// </summary>
        public static void ResetForCICOManagerTesting()
        {
            // A reset only makes the next GetInstance build a new instance; callers that already
            // hold the old one keep using it.
            instance = null;
        }

        #endregion

        /// <summary>
        /// Remove all lock info files
        /// </summary>
        public void RemoveAllLockInfoFiles()
        {
            log.Info($"Enter");
            try
            {
                // The remove calls run with at most 10 at a time, but the body does not await
                // RemoveLockInfoFileAsync, so ForEach can finish before the removals do and their
                // exceptions are not caught here.
                Parallel.ForEach(
                    source: this.lockedData.GetAllParentFolderPathLocked(),
                    parallelOptions: new ParallelOptions() { MaxDegreeOfParallelism = 10 },
                    body: path =>
                    {
                        this.lockInfoFileManager.RemoveLockInfoFileAsync(path);
                    }
                );
            }
            catch (Exception ex)
            {
                log.Error("Could not remove all locked info files. Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Locks the file
        /// </summary>
        /// <param name="requestedfile"></param>
        /// <param name="file"></param>
        public CicoItem LockFile(RequestedFile requestedFile, bool temporarilyUnlocked, out string errorMessage)
        {
            errorMessage = null;
            CicoItem cicoItem = null;
            if (requestedFile == null)
            {
                errorMessage = "Requested file passed is null";
                log.Error(errorMessage);
                return null;
            }
            log.Debug($"LockFile - Entry {requestedFile.FilePath}");
            if (!requestedFile.Validate())
            {
                errorMessage = "Requested file passed is not valid (filepath or owner is null or empty)";
                log.Error(errorMessage);
                return null;
            }
            
            //Handle LockFile request if the parent folder is checked-out or not
            var directoryPath = Path.GetDirectoryName(requestedFile.FilePath);
            // Both checkout and checkin stop early unless the service account can read and write
            // the parent folder.
            if(!fileSystemWrapper.ServiceAccountHasReadWritePermission(directoryPath))
            {
                errorMessage = AppResources.Checkout_ServiceAccount_Permission_Error;
                return null;
            }

            cicoItem = cicoList.GetCheckedOutItem(requestedFile.FilePath);

            // On a temporary relock, an existing entry is expected and must not be treated as a
            // conflict, so this owner check is skipped.
            if (!temporarilyUnlocked && cicoItem != null)
            {
                // Locking a file the same user already holds is idempotent and returns the
                // existing item without touching the file system.
                if (cicoItem.SFUserId == requestedFile.SFUserId)
                {
                    return cicoItem;
                }
                errorMessage = string.Format(AppResources.File_Locked_Error, cicoItem.LockOwner);
                log.Error(errorMessage);
                return null;
            }
            if (!lockedData.LockFile(requestedFile))
            {
                errorMessage = "Failed to lock";
                log.Error(errorMessage);
                return null;
            }
            if (temporarilyUnlocked )
            {
                if(!string.IsNullOrEmpty(requestedFile.OldFilePath))
                {
                    cicoItem = cicoList.MoveCheckedOutItem(requestedFile);
                }
                else
                {
                    cicoItem = cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.Locked);
                }
            }
            else
            {
                cicoItem = cicoList.AddCheckedOutItem(requestedFile.FilePath, requestedFile.Owner, requestedFile.SFUserId);
            }
            // If the bookkeeping step fails, the file-system lock just taken is rolled back so the
            // two never disagree.
            if (cicoItem == null)
            {
                lockedData.UnlockFile(requestedFile);
                return null;
            }
            // The expiry is measured from the item's LockedTime, so a relock that keeps the
            // original time does not extend the 24 hours.
            AddCallbackForCacheExpiry(requestedFile, cicoItem.LockedTime);
            return cicoItem;
        }

        /// <summary>
        /// Add callback on locking or relocking
        /// </summary>
        /// <param name="requestedFile"></param>
        /// <param name="lockedTime"></param>
        private void AddCallbackForCacheExpiry(RequestedFile requestedFile, DateTime lockedTime)
        {
            // For example, a file locked at 09:00 expires at 09:00 the next day; Set replaces any
            // earlier entry for the same path, which resets its timer.
            var absoluteExpiry = lockedTime.AddHours(24);
            var policy = new CacheItemPolicy()
            {
                AbsoluteExpiration = absoluteExpiry,
                RemovedCallback = new CacheEntryRemovedCallback(LockMemCacheRemovalCallBack)
            };
            requestedFile.LockExpiryTime = absoluteExpiry;
            lockMemCache.Set(requestedFile.FilePath, requestedFile, policy);

        }

        /// <summary>
        /// Callback called when cache is expired, automically unlock file after 24 hr
        /// </summary>
        /// <param name="arguments"></param>
        private void LockMemCacheRemovalCallBack(CacheEntryRemovedArguments arguments)
        {
            log.Debug($"Enter");
            var requestedFile = arguments.CacheItem?.Value as RequestedFile;
            if (requestedFile != null)
            {
                log.Debug($"LockMemCacheRemovalCallBack: Called with Param [FilePath: {requestedFile.FilePath}, RemovedReason:{arguments.RemovedReason}]");
                // Only expiry triggers an automatic unlock; manual removal during UnlockFile and
                // cache disposal are ignored.
                if (arguments.RemovedReason == CacheEntryRemovedReason.Expired)
                {
                    log.Debug($"LockExpiryTime: {requestedFile.LockExpiryTime} , CurrentUtcTime: {DateTimeOffset.UtcNow}");
                    // This is a permanent unlock carrying the original owner, so it passes the
                    // owner check in UnlockFile.
                    UnlockFile(requestedFile, false, out string errorMessage);
                }
            }
        }


        /// <summary>
        /// This represents the entry point to call the unlock functionality (and associated book keeping)
        /// </summary>
        /// <param name="path">The file to unlock</param>
        /// <returns>True, if file was unlocked sucessfully. False, if the was not locked</returns>
        public bool UnlockFile(RequestedFile requestedFile, bool temporaryUnlock, out string errorMessage)
        {
            errorMessage = null;
            if (requestedFile ==  null)
            {
                errorMessage = "Null argument";
                log.Error(errorMessage);
                return false;
            }
            log.Debug($"UnlockFile - Entry {requestedFile.FilePath}");
            if (!requestedFile.Validate())
            {
                errorMessage = "Invalid RequestedFile Argument";
                log.Error(errorMessage);
                return false;
            }
            //Handle UnlockFile request if the parent folder is alredy checked-in or not
            var directoryPath = Path.GetDirectoryName(requestedFile.FilePath);
            if (!fileSystemWrapper.ServiceAccountHasReadWritePermission(directoryPath))
            {
                errorMessage = AppResources.Checkout_ServiceAccount_Permission_Error;
                return false;
            }

            //Handle UnlocKFile request if the file was checked-out from the machine or not
            var lockInfo = lockedData.GetLockInfo(requestedFile);

            CicoItem cachedItem = null;

            // A lock held on this machine's file system is checked against the requesting owner
            // before anything else.
            if (lockInfo != null) //If the file was check-out through this machine
            {
                if (lockInfo.Owner != requestedFile.Owner)
                {
                    log.Error($"UnlockFile - User do not have permission to remove the lock");
                    log.Debug($"Error: File locked by {lockInfo.Owner}. But unlock request made by {requestedFile.Owner}");
                    // This branch returns false without setting errorMessage, so the caller
                    // receives a null message.
                    return false;
                }

                //Remove the lock from the actualy FileSystem
                if (lockedData.UnlockFile(requestedFile))
                {
                    // The expiry entry is removed only after the file-system unlock succeeds, so a
                    // failed unlock keeps its 24-hour timer.
                    lockMemCache.Remove(requestedFile.FilePath);
                }
                else
                {
                    errorMessage = AppResources.Generic_Unlock_Fail_Error;
                    return false;
                }

                //Remove the lock from the cached SzcCicoItem and inside database
                 if (temporaryUnlock)
                {
                    // If the lock was released for storing into a temp file, we need to update the cicoItem to reflect this information.
                    return cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.TemporarilyUnlocked) != null;
                }

                cicoList.RemoveCheckedOutItem(requestedFile.FilePath);
                log.Debug($"UnlockFile - unlock succeeded for {requestedFile.FilePath}");

                return true;

            } //If lock was not made after CICO installation
            else if ((cachedItem = cicoList.GetCheckedOutItem(requestedFile.FilePath)) != null)
            {
                // A cache entry recorded with this machine's IP but holding no live file-system
                // lock needs only its bookkeeping cleared.
                if (cachedItem.Ip == this.dnsService.GetLocalIpAddress()) //If lock was made from this machine
                {
                    if (temporaryUnlock)
                    {
                        // If the lock was released for storing into a temp file, we need to update the cicoItem to reflect this information.
                        return cicoList.UpdateCicoItemStatus(requestedFile.FilePath, CicoItemStatus.TemporarilyUnlocked) != null;
                    }
                    cicoList.RemoveCheckedOutItem(requestedFile.FilePath);
                    log.Debug($"FIle was not locked so cleared Cache for {requestedFile.FilePath}");

                    return true;
                }
                else //Lock was made from eitherherer the same machine but before CICO installation or from different machine
                {
                    if (cachedItem.LockOwner == requestedFile.Owner)
                    {
                        log.Debug($"Trying to release lock held by remote SZC ({cachedItem.LockInfoFileFullPath})");
                        // This blocks on the remote release; the request thread waits for the
                        // other SZC to answer.
                        if (apiUtil.MakeReleaseLockRequestAsync(cachedItem).GetAwaiter().GetResult())
                        {
                            // After a permanent remote release, the shared list entry is not
                            // removed here and true is returned straight away.
                            if (!temporaryUnlock)
                            {
                                return true;
                            }
                            // On a temporary unlock, the item is taken over by this SZC so that
                            // the later relock happens here.
                            cachedItem.UpdateStatus(CicoItemStatus.TemporarilyUnlocked);
                            if (!cicoList.AddLockInfoToThisSzc(cachedItem))
                            {
                                log.Error($"Couldn't Persist the cicoItem in file and cache, released from other machine[IP:{cachedItem.Ip}, FilePath:{cachedItem.GetFullPath}] requested Owner: {requestedFile.Owner}");
                                return false;
                            }
                        }
                        else
                        {
                            log.Error("Couldn't release the lock held by other SZC");
                            return false;
                        }
                    }
                    else
                    {
                        log.Error("UnlockFile-From cache - User do not have permission to remove the lock");
                        log.Debug($"Trying to remove file locked by {cachedItem.LockOwner} by {requestedFile.Owner}");
                        return false;
                    }
                }
            }
            // Unlocking a file that is not locked counts as success; the message is informational
            // only.
            errorMessage = "File was not locked";
            return true;
        }


        /// <summary>
        /// Checks if file is locked by some other user or locked by this user (Get From cache)
        /// Using Preload feature to populate list of locked files
        /// </summary>
        /// <returns>A dictionary <FilePath , <Object containing Owner, FilePath, LockedTime> </returns>
        public Dictionary<string, LockedFileInfo> GetListOfLockedFile(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                log.Error("folderPath is null or empty");
                throw new ArgumentException("FolderPath is null or empty");
            }
            Dictionary<string, LockedFileInfo> checkedoutFiles = cicoList.GetCheckedOutMapForFolder(folderPath);

            // The refresh is queued after the map is read, so this call returns the state from
            // before the refresh.
            fileProcessor.EnqueueRefreshQueue(folderPath);
            return checkedoutFiles;
        }

        public Dictionary<string, LockedFileInfo> ReleaseLocksForFolderOps(string folderPath, string username, out CICOStatusCode statusCode)
        {
            if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty(username))
            {
                log.Error("folderPath or username is null or empty");
                statusCode = CICOStatusCode.EmptyParameterPassed;
                return null;
            }
            // No need to release of folder doesn't exist
            if (!Directory.Exists(folderPath))
            {
                log.Error($"Directory {folderPath} does not exist");
                statusCode = CICOStatusCode.DirectoryMissing;
                return null;
            }
            log.Debug($"Enter - FolderPath: {folderPath} , Username: {username}");

            //Verify the owner of the locks
            Dictionary<string, LockedFileInfo> filesLocked = CheckOwnerAndFetchLockInfo(folderPath, username);
            if (filesLocked == null)
            {
                // Can't release locks because some file is locked by different user
                statusCode = CICOStatusCode.LockedByDifferentUser;
                return null;
            }
            else if (filesLocked.Count == 0) //If there were no files locked
            {
                log.Warn($"There were no files locked in the folder {folderPath}");
                statusCode = CICOStatusCode.Success;
                return filesLocked;
            }
            //Try to release locks
            List<RequestedFile> filesUnlocked = UnlockFiles(filesLocked);

            //Successfully reease lock for all the files, otherwise for the files till whichlocks were released
            if (filesLocked.Count != filesUnlocked.Count) //If lock was not released for all the files
            {
                log.Error($"Only {filesUnlocked.Count} could be unlocked out of {filesLocked.Count}. Re-locking the unlocked files");
                //Lock those files again
                foreach (RequestedFile requestedFile in filesUnlocked)
                {
                    // The rollback is best effort: relock failures are only logged, and the status
                    // is still GeneralFailure.
                    if (LockFile(requestedFile, true, out string errorMessage) == null)
                    {
                        log.Error($"Failed to lock {requestedFile.FilePath}, Error :{errorMessage}");
                    }
                }
                statusCode = CICOStatusCode.GeneralFailure;
                return null;
            }

            log.Debug($"Exit");
            statusCode = CICOStatusCode.Success;
            return filesLocked;

        }

        private Dictionary<string, LockedFileInfo> CheckOwnerAndFetchLockInfo(string folderPath, string username)
        {
            log.Debug($"Enter - FolderPath: {folderPath} , Username: {username}");
            Dictionary<string, LockedFileInfo> lockedFileInfos = new Dictionary<string, LockedFileInfo>();
            // The search covers every subfolder plus the folder itself; an inaccessible subfolder
            // makes this throw.
            List<string> directoriesTobeChecked = Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories).ToList();
            directoriesTobeChecked.Add(folderPath);
            foreach (string folder in directoriesTobeChecked)
            {
                foreach (KeyValuePair<string, LockedFileInfo> fileInfo in cicoList.GetCheckedOutMapForFolder(folder))
                {
                    if (!username.Equals(fileInfo.Value.UserName))
                    {
                        log.Error($"Lock for file {fileInfo.Value.FilePath} is held by {fileInfo.Value.UserName}. Locks can not be released by {username}");
                        return null;
                    }
                    // Add throws on a duplicate key, so this relies on each folder's map keeping
                    // paths distinct across folders.
                    lockedFileInfos.Add(fileInfo.Key, fileInfo.Value);
                }
            }
            return lockedFileInfos;
        }

        /// <summary>
        /// Relese lock for given files
        /// </summary>
        /// <param name="lockedFileInfos"></param>
        /// <returns></returns>
        private List<RequestedFile> UnlockFiles(Dictionary<string, LockedFileInfo> lockedFileInfos)
        {
            List<RequestedFile> filesUnlocked = new List<RequestedFile>();
            foreach (LockedFileInfo lockedFileInfo in lockedFileInfos.Values)
            {
                RequestedFile requestedFile = new RequestedFile { FilePath = lockedFileInfo.FilePath, Owner = lockedFileInfo.UserName, SFUserId = lockedFileInfo.UserId };
                if (!UnlockFile(requestedFile, true, out string errorMessage))
                {
                    log.Error($"Could not release lock for file {requestedFile.FilePath} , errorMessage: {errorMessage}");
                    // Stopping at the first failure keeps filesUnlocked an exact prefix of the
                    // files processed, which is the set the caller must relock.
                    break;
                }
                filesUnlocked.Add(requestedFile);
            }
            return filesUnlocked;
        }

        public LockedFileInfo GetLockFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                log.Error($"Invalid file path");
                return null;
            }
            log.Debug($"GetLockFile called with params[FilePath: {filePath}]");
            CicoItem cicoItem = cicoList.GetCheckedOutItem(filePath);
            if (cicoItem == null)
            {
                return null;
            }
            else
            {
                return new LockedFileInfo
                {
                    FilePath = filePath,
                    UserName = cicoItem.LockOwner,
                    UserId = cicoItem.SFUserId,
                    LockedTime = cicoItem.LockedTime
                };
            }
        }
    }
}
