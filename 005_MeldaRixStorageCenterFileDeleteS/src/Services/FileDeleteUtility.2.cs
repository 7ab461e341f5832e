/*
 * When cloud storage is enabled, removes local copies from the persistent storage folder under the
 * configured storage location. A file is deleted only once it is older than the period and the
 * cloud provider reports it in the source container. The cloud name comes from the parent folder
 * name, a slash, and the file name with underscores after the first "fi" turned into hyphens. For
 * example, folder "ab" and file "x_fi_1" give "ab/x_fi-1". Folders are handled bottom-up, so
 * subfolders emptied by this sweep can then be removed when DeleteEmptyFolders is set.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageInterfaces;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;
public class FileDeleteUtility
{
    private readonly ILogger<FileDeleteUtility> _logger;
    private readonly FileDeleteQueueProcessorTaskOptions _options;
    private readonly StorageCenterOptions _scOptions;

    public FileDeleteUtility(
        ILogger<FileDeleteUtility> logger,
        IOptionsSnapshot<FileDeleteQueueProcessorTaskOptions> options,
        IOptionsSnapshot<StorageCenterOptions> scOptions)
    {
        _logger = logger;
        _scOptions = scOptions.Value;
        _options = options.Value;
    }

    public void CleanUpPersistentStorage(TimeSpan period)
    {
        if (OnPremise.IsCloudStorageEnabled())
        {
            var provider = StorageUtils.GetNewCloudStorageProvider();
            var baseDirectoryName = Path.Combine(_scOptions.StorageLocation, PathSelector.PersistentStorageDirName!);
            DeleteCacheFiles(baseDirectoryName, period, provider);
        }

    }

    /// <summary>
    /// Synchronized locks the instance for the whole call, so concurrent sweeps on one instance run
    /// one at a time; the recursive call re-enters the same lock.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void DeleteCacheFiles(string baseDirectoryName, TimeSpan period, ICloudStorageProvider provider)
    {
        try
        {
            // Only subdirectories are listed here, so files lying directly in the top-level base
            // folder are never examined; deeper files are handled while their parent level is
            // processed.
            foreach (var directory in Directory.GetDirectories(baseDirectoryName))
            {
                var dirInfo = new DirectoryInfo(directory);
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        var indexOfFileSeparator = fileInfo.Name.IndexOf("fi");
                        // If the name has no "fi", IndexOf returns -1 and Substring throws; the
                        // catch below logs it, and the file is kept.
                        var updatedName = dirInfo.Name + "/" + fileInfo.Name.Substring(0, indexOfFileSeparator) + fileInfo.Name.Substring(indexOfFileSeparator).Replace('_', '-');
                        fileInfo.Refresh();
                        var limit = DateTime.Now.Subtract(period);
                        // don't delete files in this folder unless min age met
                        if (fileInfo.LastWriteTime < limit
                            && provider.FileExists(StorageConfig.StorageConfig.GetSource().GetContainerName(), updatedName).ExecuteSync())
                        {
                            fileInfo.Delete();
                            _logger.LogInformation($"Deleted File {fileInfo.Name} from persistentstorage");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "DeleteCacheFiles: Failed to delete " + file + ".");
                    }
                }

                // The recursion runs before the emptiness check, so the subtree is cleaned first
                // and an emptied chain of folders collapses from the bottom up.
                DeleteCacheFiles(directory, period, provider);
                if (_options.DeleteEmptyFolders)
                {
                    DeleteFolderIfEmpty(directory);
                }
            }

        }
        catch (Exception ex)
        {
            // A failure to list one level abandons the rest of that level only; a recursive call
            // catches its own failure, so its parent keeps going.
            _logger.LogWarning(ex, $"DeleteCacheFiles: Exception");
        }
    }

    /// <summary>
    /// Returns true only when the folder existed, had no entries, and was deleted. The
    /// non-recursive delete throws if an entry appears after the check; that is logged, and false
    /// is returned.
    /// </summary>
    public bool DeleteFolderIfEmpty(string folderName)
    {
        var result = false;
        if (Directory.Exists(folderName))
        {
            if (!Directory.EnumerateFileSystemEntries(folderName).Any())
            {
                try
                {
                    var dirInfo = new DirectoryInfo(folderName);
                    dirInfo.Delete(false);
                    _logger.LogInformation("Deleted Directory " + dirInfo.Name + " from persistentstorage");
                    result = true;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "DeleteCacheFiles: Failed to delete " + folderName + ".");
                }
            }
        }
        return result;
    }
}
