/*
 * Fills lock details onto API item models, using the paths the check-in/check-out service reports
 * as checked out. The public entry resolves the item's path from its Id and dispatches on its
 * runtime type. A file gets a single lookup, unless the caller already supplies the lock info. A
 * folder gets one call for all checked-out files under its path, and each direct child file is
 * matched to that result by its own path. Models are changed in place, and items that are neither
 * File nor Folder are left untouched.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using File = MeldaRix.Api.Models.File;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class FileLockEnumeration : IFileLockEnumeration
    {
        private readonly ICicoService _cicoService;
        private readonly IFileUtility _fileUtility;
        private readonly ILogger<FileLockEnumeration> _logger;

        public FileLockEnumeration(ICicoService cicoService, IFileUtility fileUtility, ILogger<FileLockEnumeration> logger)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A null item is logged and ignored. The optional lockedFileInfo is used only when the
        /// item is a File; for a Folder it is not passed on.
        /// </summary>
        public async Task FillFileLockInfoForItem(Item item, LockedFileInfo lockedFileInfo = null)
        {
            if (item == null)
            {
                _logger.LogWarning("FillFileLockInfoForItem - Item passed is null. Avoiding filling lock info.");
                return;
            }
            // The same path helper serves files and folders, and its result is the key the service
            // lookups match against.
            var itemPath = _fileUtility.GetDecryptedFolderPathById(item.Id);
            switch (item)
            {
                case File file:
                    await FillLockInfoForFile(itemPath, file, lockedFileInfo);
                    break;
                case Folder folder:
                    await FillLockInfoForFolder(itemPath, folder);
                    break;
            }
        }

        private async Task FillLockInfoForFile(string filePath, File file, LockedFileInfo lockedFileInfo = null)
        {
            _logger.LogDebug("FillLockInfoForFile - Entry: " + filePath);
            // Lock info from the caller takes precedence; the service is queried only when none
            // was given. If neither yields anything, the file's lock fields stay as they were.
            lockedFileInfo = lockedFileInfo ?? await _cicoService.GetLockedFileInfo(filePath);
            if (lockedFileInfo == null)
            {
                _logger.LogDebug("FillLockInfoForFile - No LockInfo for file " + filePath);
                return;
            }

            // LockedBy is assigned before FileLockInfo because Owner below reuses this same User
            // object.
            file.LockedBy = new User()
            {
                Id = lockedFileInfo.UserId,
                Username = lockedFileInfo.UserName
            };

            // The lock type is always CheckIn and LockId is the file's own Id. The minutes value
            // is the time left until expiration, rounded by Convert.ToInt32. For example, 90.6
            // minutes ahead gives 91, and an expiration already passed gives a negative number.
            file.FileLockInfo = new FileLock
            {
                LockType = LockType.CheckIn,
                LockId = file.Id,
                Owner = file.LockedBy,
                ExpirationDate = lockedFileInfo.ExpirationDate,
                ExpirationTimeInMinutes = Convert.ToInt32(lockedFileInfo.ExpirationDate.Subtract(DateTime.UtcNow).TotalMinutes)
            };
        }

        public async Task FillLockInfoForFolder(string folderPath, Folder folder)
        {
            // An empty or null child list skips the service call entirely.
            if (folder.Children == null || folder.Children.Count == 0)
            {
                _logger.LogDebug("FillLockInfoForFolder - Children null or empty, avoiding filling lock info for folder " + folderPath);
                return;
            }
            // One request covers the whole folder, and its result is looked up by child path
            // below.
            var fileLockInfos = await _cicoService.GetCheckedOutFiles(folderPath);
            if (fileLockInfos == null || fileLockInfos.Count == 0)
            {
                _logger.LogDebug("FillLockInfoForFolder - No Checked Out files in folder " + folderPath);
                return;
            }
            _logger.LogDebug($"{nameof(FillLockInfoForFolder)} - folder {folderPath} has {folder.Children.Count} child items");
            
            // Only direct File children are handled. Subfolders are not descended into.
            foreach (var item in folder.Children)
            {
                if (item is File file)
                {
                    _logger.LogDebug($"{nameof(FillLockInfoForFolder)} - folder {folderPath} has {folder.Children.Count} child items");
                    var itemPath = _fileUtility.GetDecryptedFolderPathById(item.Id);
                    _logger.LogDebug($"{nameof(FillLockInfoForFolder)} - folder {folderPath} has item [{item.Id}]: {itemPath}");
                    // The child's path must match a key exactly. Entries that match but hold null
                    // are skipped. Passing the found info on means FillLockInfoForFile makes no
                    // further service call.
                    if (fileLockInfos.TryGetValue(itemPath,out var lockedFileInfo) && lockedFileInfo != null)
                    {
                        await FillLockInfoForFile(itemPath, file, lockedFileInfo);
                    }
                }
            }
        }
    }
}
