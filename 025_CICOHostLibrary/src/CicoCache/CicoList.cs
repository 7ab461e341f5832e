/*
 * Keeps an in-memory, per-folder view of locked files, backed by lock info persisted through
 * ILockInfoFileManager. The map is keyed by parent folder path, and each CicoParentItem holds that
 * folder's CicoItems keyed by file name; by default both levels ignore case. Reads go through
 * GetParentItemForFolder, which serves an entry no older than 30 seconds and otherwise reloads the
 * folder from the lock info manager. Changes are persisted first, through PersistAndUpdateCache or
 * RemoveLockInfoAsync, and only then applied to the map. Every read or write of the folder map
 * itself happens under a lock on the map. Callers pass full file paths, which are split into
 * folder and file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using CICOHostLibrary.PersistenceManager;
using CICOHostLibrary.SystemWrapper;

namespace CICOHostLibrary.CicoCache
{
    public class CicoList : ICicoList
    {
        /// <summary>
        /// Folder path to cached folder entry. The lock on this object guards the map and also the
        /// child-list writes in this class.
        /// </summary>
        private readonly Dictionary<string, CicoParentItem> _cicoMap;
        private readonly ILockInfoFileManager _lockInfoFileManager;
        /// <summary>
        /// Maximum age in seconds of a cached folder entry before it is reloaded; compared against
        /// LastUpdated.
        /// </summary>
        private const int ALLOWED_STALENESS = 30;
        private readonly IDns dnsService;
        private static ILog log = LogManager.GetLogger(typeof(CicoList));

        /// <summary>
        /// An injected cicoMap keeps its own comparer; the default comparer ignores case, so
        /// C:\Share\Docs and c:\share\docs share one entry. The local IP is resolved once here for
        /// the default lock info manager, while dnsService is queried again for each added or moved
        /// item.
        /// </summary>
        public CicoList(ISzcConfiguration szcConfiguration, IApiUtil _apiUtil = null, Dictionary<string, CicoParentItem> cicoMap = null, ILockInfoFileManager lockInfoFileManager = null, IDns _dnsService = null)
        {
            _cicoMap = cicoMap ?? new Dictionary<string, CicoParentItem>(StringComparer.InvariantCultureIgnoreCase);
            try
            {
                dnsService = _dnsService ?? new DnsService();
                var ip = dnsService.GetLocalIpAddress();
                _lockInfoFileManager = lockInfoFileManager ?? new LockInfoFileManager(ip, new FileSystemWrapper(szcConfiguration), _apiUtil, new LockedExecutionRegion());
            }
            catch (Exception e)
            {
                log.Error($"CicoList creation failed: {e}");
                // Construction failures are logged and rethrown, so no partly built list is
                // returned.
                throw;
            }
        }
        /// <summary>
        /// Returns the cached entry when it exists and LastUpdated is at most 30 seconds old.
        /// Otherwise it loads the folder's lock info synchronously and replaces the entry. Example:
        /// an entry built 25 s ago is returned as is, while one built 31 s ago is rebuilt with a
        /// fresh LastUpdated. In that case, children held only in memory are replaced by what the
        /// load returns. It never returns null.
        /// </summary>
        private CicoParentItem GetParentItemForFolder(string parentFolderPath)
        {
            CicoParentItem parentItem;
            bool found;
            lock (_cicoMap)
            {
                found = _cicoMap.TryGetValue(parentFolderPath, out parentItem);
            }
            // first try to fetch info from the cicoMap cache
            if(found)
            {
                if(parentItem != null)
                {
                    var diff = DateTime.UtcNow - parentItem.LastUpdated;
                    if (diff.TotalSeconds <= ALLOWED_STALENESS)
                    {
                        return parentItem;
                    }
                }
            }
            // cache miss, get lock info from SZC and create structure and save it
            parentItem = new CicoParentItem(_lockInfoFileManager.GetAllLockInfoForFolderAsync(parentFolderPath).GetAwaiter().GetResult());
            // The lookup above takes the same lock; the write to the map is serialised here.
            lock (_cicoMap)
            {
                // The load ran outside the lock, so another thread may have stored an entry for
                // this folder in the meantime; this assignment replaces it.
                _cicoMap[parentFolderPath] = parentItem;
            }
            return parentItem;
        }

        /// <summary>
        /// Returns a map from full path to LockedFileInfo for every lock in one folder, or null for
        /// a null, blank or separator-only path. Whitespace is trimmed first, then trailing
        /// separators, so " C:\Share\Docs\ " becomes C:\Share\Docs.
        /// </summary>
        public Dictionary<string, LockedFileInfo> GetCheckedOutMapForFolder(string parentFolderPath)
        {
            parentFolderPath = parentFolderPath?.Trim();
            // Trim ending '\\' and '/' as it is removed with Path.GetDirectoryName() anyway
            parentFolderPath = parentFolderPath?.TrimEnd('\\', '/');
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                log.Debug("ParentFolderPath is empty after trimming '\\' and '/' at end");
                return null;
            }
            log.Debug($"Enter. ParentFolderPath: {parentFolderPath}");
            //first try to fetch cicoItem from cache and then go to SZC
            var parentItem = GetParentItemForFolder(parentFolderPath);
            if (parentItem == null)
            {
                return null;
            }
            var lockedFilesInfoMap = new Dictionary<string, LockedFileInfo>();
            // Iterates over a copy because PersistAndUpdateCache writes into this same
            // ChildrenList, which would break enumeration of the live dictionary.
            foreach (var cicoItem in parentItem.ChildrenList.Values.ToList())
            {
                // The comparison is ordinal. A stored folder that differs only in case from the
                // requested path is rewritten to the requested spelling and persisted again.
                if (cicoItem.FilePath != parentFolderPath)
                {
                    cicoItem.FilePath = parentFolderPath;
                    PersistAndUpdateCache(cicoItem);
                }
                lockedFilesInfoMap.Add(cicoItem.GetFullPath, new LockedFileInfo
                {
                    FilePath = cicoItem.GetFullPath,
                    // all time should be in UTC
                    LockedTime = cicoItem.LockedTime,
                    UserId = cicoItem.SFUserId,
                    UserName = cicoItem.LockOwner
                });
            }
            return lockedFilesInfoMap;
        }

        /// <summary>
        /// Returns the cached item for a full file path, or null for blank input, a path that
        /// cannot be split, or a file with no lock entry. Example: C:\Share\Docs\a.docx looks up
        /// a.docx, in any case, under C:\Share\Docs; a bare a.docx has no folder and returns null.
        /// </summary>
        public CicoItem GetCheckedOutItem(string fileFullPath)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                log.Warn($"GetCheckedOutItem: Trying to get CO information with invalid filename");
                return null;
            }
            log.Debug($"GetCheckedOutItem: Entry: {fileFullPath}");
            fileFullPath = fileFullPath.Trim();
            
            string parentFolder;
            string fileName;
            try
            {
                //// Path.GetDirectoryName for a local path removes trailing '/' or '\\' character above ,if any
                //// but for remote path it does not
                parentFolder = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch(Exception e)
            {
                log.Error($"Failed to get parent folder or file name. Exception: {e}");
                return null;
            }
            if(string.IsNullOrEmpty(parentFolder) || string.IsNullOrEmpty(fileName))
            {
                log.Error("Invalid parent folder or file name. File path might not be complete");
                return null;
            }

            var parentItem = GetParentItemForFolder(parentFolder);
            if (parentItem == null)
            {
                return null;
            }
            if (parentItem.ChildrenList.ContainsKey(fileName))
            {
                return parentItem.ChildrenList[fileName];
            }
            return null;
        }

        /// <summary>
        /// Creates a lock entry that records this host's IP and persists it. Returns null when the
        /// path or owner is blank, the path cannot be split, or persisting fails. sfUserId is not
        /// checked and may be null.
        /// </summary>
        public CicoItem AddCheckedOutItem(string fileFullPath, string owner, string sfUserId)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath) || string.IsNullOrWhiteSpace(owner))
            {
                log.Warn("Trying to add Check-Out information with invalid filename or owner");
                return null;
            }
            log.Debug($"Entry: FilePath: {fileFullPath} Owner: {owner}");
            fileFullPath = fileFullPath.Trim();
            owner = owner.Trim();
            
            string parentFolder;
            string fileName;
            try
            {
                //// Path.GetDirectoryName removes trailing '/' and '\\' character above ,if any
                parentFolder = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception e)
            {
                log.Error($"Failed to get parent folder or file name. Exception: {e}");
                return null;
            }
            if (string.IsNullOrEmpty(parentFolder) || string.IsNullOrEmpty(fileName))
            {
                log.Error("Invalid parent folder or file name. File path might not be complete");
                return null;
            }
                        
            lock (_cicoMap)
            {
                // An existing entry for the same file is only logged; the new item still replaces
                // it in PersistAndUpdateCache.
                if (_cicoMap.ContainsKey(parentFolder) && _cicoMap[parentFolder].ChildrenList.ContainsKey(fileName))
                {
                    log.Warn($"Item already exists");
                }
            }
            var cicoItem = new CicoItem
            {
                SFUserId = sfUserId,
                FileName = fileName,
                FilePath = parentFolder,
                LockOwner = owner,
                Ip = dnsService.GetLocalIpAddress()
            };
            if (!PersistAndUpdateCache(cicoItem))
            {
                return null;
            }
            return cicoItem;
        }

        /// <summary>
        /// Moves a lock from OldFilePath to FilePath. With no old entry, this becomes a plain add
        /// at the new path. Otherwise the same CicoItem is removed, pointed at the new folder and
        /// name, given this host's IP, set to Locked and persisted.
        /// </summary>
        public CicoItem MoveCheckedOutItem(RequestedFile requestedFile)
        {
            var cicoItem = GetCheckedOutItem(requestedFile.OldFilePath);
            if (cicoItem == null)
            {
                return AddCheckedOutItem(requestedFile.FilePath, requestedFile.Owner, requestedFile.SFUserId);
            }
            // A failed removal is only logged, and the move continues.
            if (!RemoveCheckedOutItem(requestedFile.OldFilePath))
            {
                log.Warn("failed to remove the old CicoItem from the Cache");
            }
            try
            {
                cicoItem.FilePath = Path.GetDirectoryName(requestedFile.FilePath);
                cicoItem.FileName = Path.GetFileName(requestedFile.FilePath);
                cicoItem.Ip = dnsService.GetLocalIpAddress();
                cicoItem.UpdateStatus(CicoItemStatus.Locked);
            }
            catch (Exception e)
            {
                log.Error($"Failed to update the cicoItem. Exception: {e}");
                return null;
            }
            if (!PersistAndUpdateCache(cicoItem))
            {
                return null;
            }
            return cicoItem;
        }

        /// <summary>
        /// Deletes the persisted lock info first and then the cached child. Returns false only for
        /// a blank or unsplittable path. A failed file removal, an uncached folder or an unlisted
        /// file still yield true.
        /// </summary>
        public bool RemoveCheckedOutItem(string fileFullPath)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                log.Error("Null or Empty file path");
                return false;
            }
            fileFullPath = fileFullPath.Trim();
            log.Debug($"Enter. File Path: {fileFullPath}");
            string parentFolder;
            string fileName;
            try
            {
                //// Path.GetDirectoryName removes trailing '/' and '\\' character above ,if any
                parentFolder = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception e)
            {
                log.Error($"Failed to get file name or parent folder path. Exception: {e}");
                return false;
            }
            if (string.IsNullOrEmpty(parentFolder) || string.IsNullOrEmpty(fileName))
            {
                log.Error("Invalid file name or parent folder path. File path might not be complete");
                return false;
            }

            if (!_lockInfoFileManager.RemoveLockInfoAsync(parentFolder, fileName).GetAwaiter().GetResult())
            {
                log.Error("Unable to remove lock info from lockInfofile. Will just remove from cache");
            }
            CicoParentItem parentItem;
            bool found;
            lock (_cicoMap)
            {
                found = _cicoMap.TryGetValue(parentFolder, out parentItem);
            }
            if (!found)
            {
                log.Warn("No checked out items for given path");
                return true;
            }
            if (!parentItem.ChildrenList.ContainsKey(fileName))
            {
                log.Warn("Checkout info does not exist");
                return true;
            }
            lock (_cicoMap)
            {
                parentItem.ChildrenList.Remove(fileName);
            }
            return true;
        }

        /// <summary>
        /// Changes a cached item's status and persists it. The folder is read through
        /// GetParentItemForFolder, so a stale entry is reloaded first. Setting the status the item
        /// already has returns it without persisting; a missing item or a failed persist returns
        /// null.
        /// </summary>
        public CicoItem UpdateCicoItemStatus(string fileFullPath, CicoItemStatus cicoItemStatus)
        {
            if (string.IsNullOrWhiteSpace(fileFullPath))
            {
                log.Warn("Trying to add Check-Out information with invalid filename");
                return null;
            }
            log.Debug($"Enter: FilePath: {fileFullPath}, CicoItemStatus: {cicoItemStatus}");
            fileFullPath = fileFullPath.Trim();
            
            string parentFolder;
            string fileName;
            try
            {
                //// Path.GetDirectoryName removes trailing '/' and '\\' character above ,if any
                parentFolder = Path.GetDirectoryName(fileFullPath);
                fileName = Path.GetFileName(fileFullPath);
            }
            catch (Exception e)
            {
                log.Error($"Failed to get parent folder or file name. Exception: {e}");
                return null;
            }
            if (string.IsNullOrEmpty(parentFolder) || string.IsNullOrEmpty(fileName))
            {
                log.Error("Invalid parent folder or file name. File path might not be complete");
                return null;
            }
            
            if (!GetParentItemForFolder(parentFolder).ChildrenList.TryGetValue(fileName, out CicoItem cicoItem))
            {
                log.Error("Item does not exist, Can not update its status");
                return null;
            }
            if (cicoItem.Status == cicoItemStatus)
            {
                log.Warn($"Trying to update CicoItem status to {cicoItemStatus}, but its status is already {cicoItem.Status}");
                return cicoItem;
            }
            log.Debug($"Udating CicoItem's status from {cicoItem.Status} to {cicoItemStatus}");
            //// TemporarilyUnlocked --> Unlocked, update IP to us
            //// Thus only we can respond to requests for this file, otherwise we can not sync (update the version)
            //// back to us once this temporary unlock is healed
            //// TemporarilyUnlocked -> Locked, do nothing retain the IP
            if (cicoItem.Status == CicoItemStatus.TemporarilyUnlocked && cicoItemStatus == CicoItemStatus.Unlocked)
            {
                cicoItem.Ip = dnsService.GetLocalIpAddress();
                // also update the filepath as case might have changed
                // Make this fix here because we will not get AddCheckedOutItem call for temporary locks, as admin is updating it not CO/CI APIs
                cicoItem.FilePath = parentFolder; 
            }
            cicoItem.UpdateStatus(cicoItemStatus);
            if (!PersistAndUpdateCache(cicoItem))
            {
                return null;
            }
            return cicoItem;
        }

        /// <summary>
        /// Takes over a lock for this host. The old IP text in LockInfoFileFullPath is replaced
        /// with the local IP before Ip itself changes; swapping the two lines would search for the
        /// new IP and change nothing. Ip must be non-null and non-empty, because string.Replace
        /// throws on such a search value.
        /// </summary>
        public bool AddLockInfoToThisSzc(CicoItem cicoItem)
        {
            cicoItem.LockInfoFileFullPath = cicoItem.LockInfoFileFullPath.Replace(cicoItem.Ip, dnsService.GetLocalIpAddress());
            cicoItem.Ip = dnsService.GetLocalIpAddress();
            return PersistAndUpdateCache(cicoItem);
        }

        /// <summary>
        /// The map is touched only after AddLockInfoAsync succeeds, so a failed write leaves the
        /// cache unchanged. The folder entry may be reloaded here if stale, and the item then
        /// overwrites any child with the same file name.
        /// </summary>
        private bool PersistAndUpdateCache(CicoItem cicoItem)
        {
            log.Debug($"Enter. FullPath: {cicoItem.GetFullPath}");
            if (!_lockInfoFileManager.AddLockInfoAsync(cicoItem).GetAwaiter().GetResult())
            {
                log.Error("Unable to persist lock information into file");
                return false;
            }
            //// wherever it is updated, consider it uptodate and save with new time
            var parentItem = GetParentItemForFolder(cicoItem.FilePath);
            lock (_cicoMap)
            {
                // Adding a child does not change LastUpdated, so the entry keeps the age it had
                // when it was built.
                parentItem.ChildrenList[cicoItem.FileName] = cicoItem;
                _cicoMap[cicoItem.FilePath] = parentItem;
            }
            return true;
        }
    }

    /// <summary>
    /// One folder's lock entries, stamped with the time the entry was built.
    /// </summary>
    public class CicoParentItem
    {
        public DateTime LastUpdated { get; }
        public Dictionary<string, CicoItem> ChildrenList { get; }
        public CicoParentItem()
        {
            // File names match case-insensitively, so a.docx and A.DOCX are the same child.
            ChildrenList = new Dictionary<string, CicoItem>(StringComparer.InvariantCultureIgnoreCase);
            LastUpdated = DateTime.UtcNow;
        }
        /// <summary>
        /// A null list yields an empty folder and null items are skipped. Two items with the same
        /// file name, ignoring case, make Add throw.
        /// </summary>
        public CicoParentItem(List<CicoItem> cicoItems) : this()
        {
            if (cicoItems is null)
            {
                return;
            }
            foreach (var cicoItem in cicoItems)
            {
                if (cicoItem is null)
                    continue;
                ChildrenList.Add(cicoItem.FileName, cicoItem);
            }
        }
    }
}
