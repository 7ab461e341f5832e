/*
 * Keeps an in-memory cache of check-out records grouped by parent folder, with folder keys
 * compared ignoring case. A folder entry is reloaded from the lock-info file manager when it is
 * missing or older than ALLOWED_STALENESS seconds. Adds, moves and status changes go through
 * PersistAndUpdateCache, which writes the lock info first and changes the cache only if that write
 * succeeds; removals delete the lock info and then clear the cache entry even if the delete fails.
 * Public methods split a full path into folder and file name with Path, and the asynchronous
 * manager calls are blocked on synchronously, outside the lock on _cicoMap.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager;
using MeldaRix.StorageCenter.CheckInCheckOutService.SystemWrapper;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache
{
    public class CicoList : ICicoList
    {
        /// <summary>
        /// In seconds: a cached folder entry at most 30 seconds old is reused instead of reloaded.
        /// </summary>
        private const int ALLOWED_STALENESS = 30;

        private readonly IDns _dnsService;

        private readonly ILockInfoFileManager _lockInfoFileManager;

        private readonly ILogger<CicoList> _logger;
        /// <summary>
        /// Folder path to its cached entry; "C:\Data" and "c:\data" share one key, and every access
        /// to this map is made inside a lock on it.
        /// </summary>
        private readonly Dictionary<string, CicoParentItem> _cicoMap = new Dictionary<string, CicoParentItem>(StringComparer.InvariantCultureIgnoreCase);

        public CicoList(
            IDns dnsService,
            ILockInfoFileManager lockInfoFileManager,
            ILogger<CicoList> logger)
        {
            this._dnsService = dnsService ?? throw new ArgumentNullException(nameof(dnsService));
            this._lockInfoFileManager = lockInfoFileManager ?? throw new ArgumentNullException(nameof(lockInfoFileManager));
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Dictionary<string, LockedFileInfo> GetCheckedOutMapForFolder(string parentFolderPath, CicoServiceOptions options)
        {
            // Trims whitespace and then trailing slashes, so " C:\docs\ " becomes "C:\docs", the
            // form Path.GetDirectoryName yields in the other methods.
            parentFolderPath = parentFolderPath?.Trim();
            parentFolderPath = parentFolderPath?.TrimEnd(@"\/".ToCharArray());

            if (string.IsNullOrEmpty(parentFolderPath))
            {
                _logger.LogDebug("ParentFolderPath is empty after trimming '\\' and '/' at end");
                return null;
            }

            _logger.LogDebug("Enter. ParentFolderPath: " + parentFolderPath);

            var parentItem = GetParentItemForFolder(parentFolderPath, options);

            if (parentItem == null)
            {
                return null;
            }

            var lockedFileInfoMap = new Dictionary<string, LockedFileInfo>();
            // Iterates a snapshot, since the loop can write back into the cache through
            // PersistAndUpdateCache.
            var cicoItemsList = parentItem.ChildrenList.Values.ToList();

            foreach (var cicoItem in cicoItemsList)
            {
                // Ordinal comparison, while the map ignores case: an item stored as "c:\DOCS"
                // under a request for "C:\docs" is rewritten to the requested text and persisted
                // again.
                if (cicoItem.FilePath != parentFolderPath)
                {
                    cicoItem.FilePath = parentFolderPath;
                    PersistAndUpdateCache(cicoItem, options);
                }

                lockedFileInfoMap.Add(cicoItem.GetFullPath, new LockedFileInfo
                {
                    FilePath = cicoItem.GetFullPath,
                    LockedTime = cicoItem.LockedTime,
                    UserId = cicoItem.SFUserId,
                    UserName = cicoItem.LockOwner,
                });
            }

            return lockedFileInfoMap;
        }

        /// <summary>
        /// Returns the cached record for one file, reloading its folder when stale; null for blank
        /// or unparsable paths, an unknown folder or a file with no record.
        /// </summary>
        public CicoItem GetCheckedOutItem(string fileFullPath, CicoServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                _logger.LogWarning("GetCheckedOutItem: Trying to get CO information with invalid filename");
                return null;
            }

            _logger.LogDebug("GetCheckedOutItem: Entry: " + fileFullPath);
            fileFullPath = fileFullPath.Trim();

            string parentFolderPath;
            string fileName;

            try
            {
                parentFolderPath = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get parent folder or file name.");
                return null;
            }

            // A bare name like "a.txt" has an empty directory and a root like "C:\" has no file
            // name, so both are rejected here.
            if (string.IsNullOrEmpty(parentFolderPath) || (string.IsNullOrEmpty(fileName)))
            {
                _logger.LogError("Invalid parent folder or file name. File path might not be complete");
                return null;
            }

            var parentItem = GetParentItemForFolder(parentFolderPath, options);

            if (parentItem == null)
            {
                return null;
            }

            // File names are matched ignoring case, as the child dictionary is built that way.
            if (parentItem.ChildrenList.ContainsKey(fileName))
            {
                return parentItem.ChildrenList[fileName];
            }

            return null;
        }

        /// <summary>
        /// Creates a new record owned by this machine's IP and persists it; returns null when
        /// inputs are blank, the path can't be split, or persisting fails.
        /// </summary>
        public CicoItem AddCheckedOutItem(string fileFullPath, string owner, string sfUserId, CicoServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath) || string.IsNullOrWhiteSpace(owner))
            {
                _logger.LogWarning("Trying to add Check-Out information with invalid filename or owner");
                return null;
            }

            _logger.LogDebug($"{nameof(AddCheckedOutItem)} Entry: FilePath: {fileFullPath} Owner: {owner}");
            fileFullPath = fileFullPath.Trim();
            owner = owner.Trim();

            
            string parentFolderPath;
            string fileName;

            try
            {
                parentFolderPath = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get parent folder or file name.");
                return null;
            }

            if (string.IsNullOrEmpty(parentFolderPath) || (string.IsNullOrEmpty(fileName)))
            {
                _logger.LogError("Invalid parent folder or file name. File path might not be complete");
                return null;
            }

            // An existing record is only logged: the add still goes ahead and
            // PersistAndUpdateCache replaces it under the same file name.
            lock (_cicoMap)
            {
                if (_cicoMap.ContainsKey(parentFolderPath))
                {
                    if (_cicoMap[parentFolderPath].ChildrenList.ContainsKey(fileName))
                    {
                        _logger.LogWarning("Item already exists");
                    }
                }
            }

            // LockedTime and StatusUpdateTime start at the current UTC time, and Status keeps its
            // enum default.
            var cicoItem = new CicoItem
            {
                SFUserId = sfUserId,
                FileName = fileName,
                FilePath = parentFolderPath,
                LockOwner = owner,
                Ip = this._dnsService.GetLocalIpAddress()
            };

            if (!PersistAndUpdateCache(cicoItem, options))
            {
                return null;
            }

            return cicoItem;
        }

        /// <summary>
        /// If the old path has no record, this becomes a plain add at the new path; otherwise the
        /// record is removed at the old path and the same object is re-homed, marked Locked and
        /// persisted at the new one.
        /// </summary>
        public CicoItem MoveCheckedOutItem(RequestedFile requestedFile, CicoServiceOptions options)
        {
            CicoItem cicoItem = GetCheckedOutItem(requestedFile.OldFilePath, options);

            if (cicoItem == null)
            {
                return AddCheckedOutItem(requestedFile.FilePath, requestedFile.Owner, requestedFile.SFUserId, options);
            }

            // A failed removal is only logged, and the move continues.
            if (!RemoveCheckedOutItem(requestedFile.OldFilePath, options))
            {
                _logger.LogWarning("failed to remove the old CicoItem from the Cache");
            }

            // If these Path calls throw, null is returned while the old record stays removed.
            try
            {
                cicoItem.FilePath = Path.GetDirectoryName(requestedFile.FilePath);
                cicoItem.FileName = Path.GetFileName(requestedFile.FilePath);
                cicoItem.Ip = this._dnsService.GetLocalIpAddress();
                cicoItem.UpdateStatus(CicoItemStatus.Locked);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update the cicoItem.");
                return null;
            }

            if (!PersistAndUpdateCache(cicoItem, options))
            {
                return null;
            }

            return cicoItem;
        }

        /// <summary>
        /// Returns false only for a blank or unsplittable path; a missing folder entry or file
        /// record still counts as success.
        /// </summary>
        public bool RemoveCheckedOutItem(string fileFullPath, CicoServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                _logger.LogError("Null or Empty file path");
                return false;
            }

            fileFullPath = fileFullPath.Trim();
            _logger.LogDebug("Enter. File Path: " + fileFullPath);

            string fileName;
            string parentFolderPath;

            try
            {
                parentFolderPath = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get file name or parent folder path.");
                return false;
            }

            if (string.IsNullOrEmpty(parentFolderPath) || (string.IsNullOrEmpty(fileName)))
            {
                _logger.LogError("Invalid file name or parent folder path. File path might not be complete");
                return false;
            }

            // Blocks on the asynchronous removal; its failure is logged and the cache entry is
            // still removed below.
            if (!_lockInfoFileManager.RemoveLockInfoAsync(parentFolderPath, fileName, options).GetAwaiter().GetResult())
            {
                _logger.LogError("Unable to remove lock info from lockInfofile. Will just remove from cache");
            }

            CicoParentItem parentItem;
            bool found;
            // Reads the cache directly, with no staleness reload, so a folder not cached yet is
            // reported as having no items.
            lock (_cicoMap)
            {
                found = _cicoMap.TryGetValue(parentFolderPath, out parentItem);
            }

            if (!found)
            {
                _logger.LogWarning("No checked out items for given path");
                return true;
            }

            if (!parentItem.ChildrenList.ContainsKey(fileName))
            {
                _logger.LogWarning("Checkout info does not exist");
                return true;
            }

            lock (_cicoMap)
            {
                parentItem.ChildrenList.Remove(fileName);
            }

            return true;
        }

        /// <summary>
        /// Changes one record's status and persists it; asking for the status it already has
        /// returns the record unchanged and writes nothing.
        /// </summary>
        public CicoItem UpdateCicoItemStatus(string fileFullPath, CicoItemStatus cicoItemStatus, CicoServiceOptions options)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                _logger.LogWarning("Trying to add Check-Out information with invalid filename");
                return null;
            }

            _logger.LogDebug($"Enter: FilePath: {fileFullPath}, CicoItemStatus: {cicoItemStatus}");
            fileFullPath = fileFullPath.Trim();

            string parentFolderPath;
            string fileName;

            try
            {
                parentFolderPath = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get parent folder or file name.");
                return null;
            }

            if (string.IsNullOrEmpty(parentFolderPath) || (string.IsNullOrEmpty(fileName)))
            {
                _logger.LogError("Invalid parent folder or file name. File path might not be complete");
                return null;
            }

            var parentItem = GetParentItemForFolder(parentFolderPath, options);

            // GetParentItemForFolder returns an entry in every case, cached or freshly loaded, so
            // no null check precedes this.
            if (!parentItem.ChildrenList.TryGetValue(fileName, out var cicoItem))
            {
                _logger.LogError("Item does not exist, Can not update its status");
                return null;
            }

            if (cicoItem.Status == cicoItemStatus)
            {
                _logger.LogWarning($"Trying to update CicoItem status to {cicoItemStatus}, but its status is already {cicoItem.Status}");
                return cicoItem;
            }

            _logger.LogDebug($"Udating CicoItem's status from {cicoItem.Status} to {cicoItemStatus}");

            // Going from TemporarilyUnlocked to Unlocked also claims the record for this machine's
            // IP and the requested folder text.
            if(cicoItem.Status == CicoItemStatus.TemporarilyUnlocked && cicoItemStatus == CicoItemStatus.Unlocked)
            {
                cicoItem.Ip = this._dnsService.GetLocalIpAddress();
                cicoItem.FilePath = parentFolderPath;
            }
            

            cicoItem.UpdateStatus(cicoItemStatus);

            if (!PersistAndUpdateCache(cicoItem, options))
            {
                return null;
            }

            return cicoItem;
        }

        public bool AddLockInfoToThisSzc(CicoItem cicoItem, CicoServiceOptions options)
        {
            string thisMachineIp = this._dnsService.GetLocalIpAddress();

            cicoItem.LockInfoFileFullPath = cicoItem.LockInfoFileFullPath.Replace(cicoItem.Ip, thisMachineIp);
            cicoItem.Ip = thisMachineIp;
            return PersistAndUpdateCache(cicoItem, options);
        }

        /// <summary>
        /// Returns the cached entry while its LastUpdated is within 30 seconds; an entry built at
        /// 12:00:00 is reused through 12:00:30 and reloaded at 12:00:31. LastUpdated is set only
        /// when an entry is built, so adding items to it does not extend its life.
        /// </summary>
        private CicoParentItem GetParentItemForFolder(string parentFolderPath, CicoServiceOptions options)
        {
            CicoParentItem parentItem;
            lock (this._cicoMap)
            {
                this._cicoMap.TryGetValue(parentFolderPath, out parentItem);
            }

            if (parentItem != null)
            {
                if ((DateTime.UtcNow - parentItem.LastUpdated).TotalSeconds <= ALLOWED_STALENESS)
                {
                    return parentItem;
                }
            }

            // Loaded outside the lock, so two threads can both reload the same folder and the
            // later store wins; a null list from the manager yields an empty entry.
            parentItem = new CicoParentItem(_lockInfoFileManager.GetAllLockInfoForFolderAsync(parentFolderPath, options).ExecuteSync());
            lock (this._cicoMap)
            {
                this._cicoMap[parentFolderPath] = parentItem;
            }

            return parentItem;
        }

        /// <summary>
        /// Persists first and returns false without touching the cache if that fails; otherwise
        /// puts the record into its folder entry under its file name, replacing any record there.
        /// </summary>
        private bool PersistAndUpdateCache(CicoItem cicoItem, CicoServiceOptions options)
        {
            _logger.LogDebug("PersistAndUpdateCache Enter. FullPath: " + cicoItem.GetFullPath);

            if (!_lockInfoFileManager.AddLockInfoAsync(cicoItem, options).ExecuteSync())
            {
                _logger.LogError("Unable to persist lock information into file");
                return false;
            }

            // A parent not yet cached is loaded from the lock files, so it also holds the
            // folder's other locks.
            CicoParentItem parentItem = GetParentItemForFolder(cicoItem.FilePath, options);

            lock (_cicoMap)
            {
                parentItem.ChildrenList[cicoItem.FileName] = cicoItem;
                // Stores the entry again so the map holds the object just changed, even if another
                // thread replaced the folder's entry after the lookup.
                _cicoMap[cicoItem.FilePath] = parentItem;
            }

            return true;
        }
    }
}
