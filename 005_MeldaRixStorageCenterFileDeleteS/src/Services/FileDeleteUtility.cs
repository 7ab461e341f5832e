using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

/// <summary>
/// Walks Persistent Storage and deletes cache files that are both older than
/// the given period and already present in the cloud store.
/// The "present in cloud" check guards against removing the only copy.
/// </summary>
public class FileDeleteUtility
{
    private readonly ILogger<FileDeleteUtility> _logger;
    private readonly FileDeleteQueueProcessorTaskOptions _options;
    private readonly StorageCenterOptions _scOptions;

    /// <inheritdoc />
    public FileDeleteUtility(
        ILogger<FileDeleteUtility> logger,
        IOptionsSnapshot<FileDeleteQueueProcessorTaskOptions> options,
        IOptionsSnapshot<StorageCenterOptions> scOptions)
    {
        _logger = logger;
        _scOptions = scOptions.Value;
        _options = options.Value;
    }

    /// <summary>
    /// Runs the Persistent Storage cleanup if cloud storage is enabled.
    /// </summary>
    public void CleanUpPersistentStorage(TimeSpan period)
    {
        // With cloud storage off nothing is deleted, since no cloud copy can be confirmed.
        if (!OnPremise.IsCloudStorageEnabled())
        {
            return;
        }

        try
        {
            StorageLocationSecurityPolicy.EnsureValidForWrite(_scOptions.StorageLocation);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogCritical(ex, "Storage Location is unsafe; persistent-storage cleanup is blocked.");
            // Rethrown so the caller sees the block, and no file is touched.
            throw;
        }

        var provider = StorageUtils.GetNewCloudStorageProvider();
        DeleteCacheFiles(Path.Combine(_scOptions.StorageLocation, PathSelector.PersistentStorageDirName), period, provider);
    }

    /// <remarks>
    /// Synchronized as defense-in-depth: only one invocation can walk the
    /// PersistentStorage tree at a time, even if callers race.
    /// </remarks>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void DeleteCacheFiles(string baseDirectoryName, TimeSpan period, ICloudStorageProvider provider)
    {
        try
        {
            // Only files inside subdirectories are checked. Files sitting directly in the base
            // directory are never examined.
            foreach (var subDirectory in Directory.GetDirectories(baseDirectoryName))
            {
                var folder = new DirectoryInfo(subDirectory);
                foreach (var file in Directory.EnumerateFiles(subDirectory))
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);

                        // Cloud key: "{folder}/{file name}", with '_' replaced by '-'
                        // from the "fi" prefix onwards.
                        var index = fileInfo.Name.IndexOf("fi");
                        // The key uses only the immediate parent folder's name. For example,
                        // "ab_fi_x_y" in folder "F" gives "F/ab_fi-x-y".
                        var cloudName = $"{folder.Name}/{fileInfo.Name.Substring(0, index)}{fileInfo.Name.Substring(index).Replace('_', '-')}";

                        fileInfo.Refresh();
                        // The && limits the cloud lookup to files old enough, so recent files cost
                        // no remote call. A file missing from the cloud is kept.
                        if (fileInfo.LastWriteTime < DateTime.Now.Subtract(period) &&
                            provider.FileExists(StorageConfig.GetSource().GetContainerName(), cloudName).ExecuteSync())
                        {
                            fileInfo.Delete();
                            _logger.LogInformation(string.Format("Deleted File {0} from persistentstorage", fileInfo.Name));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "DeleteCacheFiles: Failed to delete " + file + ".");
                    }
                }

                // Recursing before the empty check lets a folder emptied by its own cleanup be
                // removed in the same pass. The Synchronized lock is reentrant, so this nested
                // call on the same thread does not block.
                DeleteCacheFiles(subDirectory, period, provider);

                if (_options.DeleteEmptyFolders)
                {
                    DeleteFolderIfEmpty(subDirectory);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure listing this level stops it. It is logged as a warning and not rethrown.
            _logger.LogWarning(ex, "DeleteCacheFiles: Exception");
        }
    }

    /// <summary>
    /// Deletes <paramref name="folderName"/> only if it exists and is empty.
    /// Hidden files are treated as contents so no folders holding hidden items get deleted.
    /// </summary>
    public bool DeleteFolderIfEmpty(string folderName)
    {
        bool isDeleted = false;
        if (Directory.Exists(folderName) && !Directory.EnumerateFileSystemEntries(folderName).Any())
        {
            try
            {
                var directoryInfo = new DirectoryInfo(folderName);
                // This delete is non-recursive. If an entry appears after the check, Delete
                // throws, the folder stays and false is returned.
                directoryInfo.Delete(false);
                _logger.LogInformation("Deleted Directory " + directoryInfo.Name + " from persistentstorage");
                isDeleted = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DeleteCacheFiles: Failed to delete " + folderName + ".");
            }
        }

        return isDeleted;
    }
}
