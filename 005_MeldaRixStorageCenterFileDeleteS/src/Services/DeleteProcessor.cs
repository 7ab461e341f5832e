/*
 * Removes aged items from disk in one of three modes: files directly inside a folder, subfolders
 * of a folder, or every file in a whole tree. In the file mode, records whose names start with
 * "FailedUpload" are read and, while unprocessed, their item is looked up through the item
 * service. A not-found item is queued for deletion and the record marked processed; a found item
 * marks the record processed without queuing. Any record that is not skipped is then treated like
 * any other file and deleted by age. Failures are logged per item so one bad entry does not stop
 * the pass.
 */
using System.Collections;
using System.IO;
using System.Net;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.FileCleanup.Model;
using MeldaRix.Libraries.StorageCenter.FileOperations;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using static Cleanup.FileCleaner;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

/// <summary>
/// Default <see cref="IDeleteProcessor"/>. Walks directories on disk and deletes
/// items older than a given age. Failed-upload records are checked against the
/// item service and, when the item no longer exists, handed off to
/// <see cref="IQueueOperations"/> for deletion.
/// </summary>
public class DeleteProcessor : IDeleteProcessor
{
    /// <summary>
    /// Outcome of an item lookup: Delete means the item is gone, DontDelete means it still exists,
    /// and Ignore means the answer could not be determined.
    /// </summary>
    private enum DeleteState
    {
        Delete,
        DontDelete,
        Ignore
    }

    /// <summary>
    /// Injected services; the file, item and queue services are used only by the failed-upload
    /// record handling in DoFiles.
    /// </summary>
    private readonly ILogger<DeleteProcessor> _logger;
    private readonly IFileOperations _fileOperations;
    private readonly IItemService _itemService;
    private readonly IQueueOperations _queueOperations;

    /// <inheritdoc />
    public DeleteProcessor(
        ILogger<DeleteProcessor> logger,
        IFileOperations fileOperations,
        IItemService itemService,
        IQueueOperations queueOperations)
    {
        _logger = logger;
        _fileOperations = fileOperations;
        _itemService = itemService;
        _queueOperations = queueOperations;
    }

    /// <inheritdoc />
    public void ProcessDeletion(string path, FileDeleteMode mode, TimeSpan duration, bool quiet = false)
    {
        // Outer catch keeps any unexpected error from leaving this method; it is logged instead.
        try
        {
            if (mode == FileDeleteMode.Files)
            {
                // No existence check is made here; DoFiles itself returns silently for a missing
                // folder.
                DoFiles(path, GetMinAge(duration), MatchString);
            }
            else if (mode == FileDeleteMode.Folders)
            {
                // Quiet mode logs a missing path as information instead of an error.
                if (!Directory.Exists(path))
                {
                    LogPathDoesNotExist(path, quiet);
                    return;
                }

                DoFolders(path, GetMinAge(duration));
            }
            else if (mode == FileDeleteMode.FileTree)
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        LogPathDoesNotExist(path, quiet);
                        return;
                    }

                    DoFileTree(path, GetMinAge(duration));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception from FileTree overload method");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception");
        }
    }

    /// <summary>
    /// Cut-off instant: an item whose timestamp is earlier than now minus the duration is old
    /// enough to delete. Example: a 7-day duration deletes items older than seven days.
    /// </summary>
    private DateTime GetMinAge(TimeSpan ts)
    {
        return DateTime.Now - ts;
    }

    /// <summary>
    /// Search pattern passed to GetFiles, chosen by platform.
    /// </summary>
    private string MatchString => Compatibility.IsUnix ? "*" : "*.*";

    private void LogPathDoesNotExist(string path, bool quiet)
    {
        var msg = $"'{path}' does not exist";
        if (quiet)
        {
            _logger.LogInformation(msg);
        }
        else
        {
            _logger.LogError(msg);
        }
    }

    private void DoFiles(string folderPath, DateTime minAge, string matchString)
    {
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        int deletedCount = 0, retainedCount = 0;
        long deletedSize = 0, retainedSize = 0;
        _logger.LogInformation($"FileCleaner::DoFiles Cleaning out files in '{folderPath}', min age = {minAge:s}, match='{matchString}'...");
        var di = new DirectoryInfo(folderPath);
        var files = di.GetFiles(matchString);
        Array.Sort(files, new FileInfoLastWriteTimeComparer());

        foreach (var fi in files)
        {
            try
            {
                // Failed-upload records pass through these checks before the age rule, which may
                // still delete them further down.
                if (fi.Name.StartsWith("FailedUpload"))
                {
                    var queueItem = _fileOperations.ReadFile<FileCleanUpQueueItem>(fi.FullName);

                    // Skip queue items inserted since the start of yesterday
                    var thresholdInTicks = DateTime.Today.AddDays(-1).Ticks;
                    // Records inserted after the start of yesterday are left untouched and
                    // uncounted for this run.
                    if (thresholdInTicks < queueItem.InsertDateInTicks)
                    {
                        // Inside the foreach, continue moves straight to the next file, so this
                        // one is neither deleted nor counted.
                        continue;
                    }

                    if (!queueItem.IsProcessed)
                    {
                        var deleteState = GetDeleteStateForItem(queueItem.ItemId, queueItem.BaseUri);
                        _logger.LogInformation($"FileCleaner::DoFiles DeleteState for item - {queueItem.ItemId} is {deleteState}");
                        switch (deleteState)
                        {
                            case DeleteState.Delete:
                                if (_queueOperations.AddItemToDeleteQueue(queueItem.InsertDateInTicks, queueItem.PrimaryStorageBasePath, queueItem.FilePath))
                                {
                                    // The record is marked processed only once the queue accepted
                                    // it. On rejection, continue keeps the record unprocessed so a
                                    // later run retries it.
                                    UpdateProcessedState(queueItem, fi);
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            case DeleteState.DontDelete:
                                UpdateProcessedState(queueItem, fi);
                                break;
                            case DeleteState.Ignore:
                                // An item whose state could not be determined is kept for 14 days
                                // after insertion; older ones fall through to the age check.
                                var thresholdIgnore = DateTime.Today.AddDays(-14).Ticks;
                                if (thresholdIgnore < queueItem.InsertDateInTicks)
                                {
                                    continue;
                                }
                                break;
                        }
                    }
                }

                if (fi.LastWriteTime < minAge)
                {
                    deletedCount++;
                    deletedSize += fi.Length;

                    // Attributes are reset to Normal so a read-only flag does not block Delete.
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    _logger.LogInformation("Files Deleted " + fi.Name);
                }
                else
                {
                    retainedCount++;
                    retainedSize += fi.Length;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DoFiles Exception");
            }
        }

        if (deletedCount == 0)
        {
            _logger.LogInformation("No files deleted.");
        }

        _logger.LogInformation($"Files Deleted: {deletedCount} files, {deletedSize:#,0} bytes");
        _logger.LogInformation($"Files Retained: {retainedCount} files, {retainedSize:#,0} bytes");
    }

    private void DoFolders(string folderPath, DateTime minAge)
    {
        int deletedCount = 0, retainedCount = 0;
        _logger.LogInformation($"DoFolders Cleaning out directories in '{folderPath}', min age = {minAge:s}");

        if (!Directory.Exists(folderPath))
        {
            _logger.LogError("DoFolders '" + folderPath + "' is not a valid directory");
            return;
        }

        foreach (var subDir in new DirectoryInfo(folderPath).EnumerateDirectories())
        {
            if (subDir == null)
            {
                _logger.LogError("DoFolders null sub-dir reference");
                continue;
            }

            bool isDeleted = false;
            try
            {
                // Refresh re-reads the directory state, which may have changed since enumeration
                // began.
                subDir.Refresh();
                bool exists = subDir.Exists;
                DateTime lastWriteTime = subDir.LastWriteTime;
                if (exists && lastWriteTime < minAge)
                {
                    subDir.Attributes = FileAttributes.Normal;
                    // Recursive delete removes the whole subfolder and its contents.
                    subDir.Delete(true);
                    isDeleted = true;
                    _logger.LogInformation("DoFolders Deleted " + subDir.Name);
                }

                _logger.LogInformation(string.Format("DoFolders {5:s} Dir: '{0}'. Exists: {1}. Last WriteTime: {2:G}. Age: {3:g}. Deleted: {4}",
                    subDir.Name, exists, subDir.LastWriteTime, DateTime.Now - subDir.LastWriteTime, isDeleted, DateTime.Now));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"DoFolders dir: {subDir} Exception");
            }
            finally
            {
                // The finally block counts every subfolder once; isDeleted becomes true only after
                // Delete returns, so a failed delete is counted as retained.
                if (isDeleted)
                {
                    deletedCount++;
                }
                else
                {
                    retainedCount++;
                }
            }
        }

        _logger.LogInformation($"DoFolders Deleted: {deletedCount} dirs, Retained: {retainedCount} dirs");
    }

    private void DoFileTree(string folderPath, DateTime minAge)
    {
        var fileList = GenerateMasterList(folderPath);
        // Unlike DoFiles, this mode judges age by creation time and deletes only files; emptied
        // folders are left in place.
        Array.Sort(fileList, new FileInfoAgeComparer());

        int deletedCount = 0;
        foreach (var fi in fileList)
        {
            try
            {
                if (fi.CreationTime < minAge)
                {
                    deletedCount++;
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    _logger.LogInformation("DoFiles: Deleted " + fi.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "DoFiles Exception");
            }
        }

        if (deletedCount == 0)
        {
            _logger.LogInformation("DoFileTree: No files deleted.");
        }

        _logger.LogInformation($"DoFileTree::Deleted: {deletedCount} files");
    }

    private FileInfo[] GenerateMasterList(string folderPath)
    {
        // Directory walk using an explicit stack so deep trees don't
        // blow the call stack.
        var masterList = new ArrayList();
        // Non-generic Stack holds directories still to be listed; popping the last pushed gives a
        // depth-first walk.
        var dirStack = new Stack();
        var di = new DirectoryInfo(folderPath);
        dirStack.Push(di);
        while (dirStack.Count > 0)
        {
            var currentDir = (DirectoryInfo)dirStack.Pop();
            try
            {
                foreach (var fileName in Directory.GetFiles(currentDir.FullName, "*.*"))
                {
                    var fi = new FileInfo(fileName);
                    masterList.Add(fi);
                }

                var dirInfo = new DirectoryInfo(currentDir.FullName);
                foreach (var subDir in dirInfo.GetDirectories())
                {
                    dirStack.Push(subDir);
                }
            }
            catch (Exception ex)
            {
                // A directory that cannot be listed is logged and skipped, and nothing below it is
                // collected.
                _logger.LogError(ex, "GenerateMasterList Exception");
            }
        }

        _logger.LogInformation($"FileCleaner::GenerateMasterList masterList.Count = {masterList.Count}");
        return (FileInfo[])masterList.ToArray(typeof(FileInfo));
    }

    private DeleteState GetDeleteStateForItem(string itemId, string baseUri)
    {
        try
        {
            // 200 means the item still exists, so its file is kept; 404 means it is gone, so its
            // file may be deleted; any other status is left undecided.
            return _itemService.GetItem(baseUri, itemId).HttpStatusCode switch
            {
                HttpStatusCode.OK => DeleteState.DontDelete,
                HttpStatusCode.NotFound => DeleteState.Delete,
                _ => DeleteState.Ignore
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ValidateItemToDelete - " + baseUri + " Exception");
            // A failed lookup, for example a network error, is treated like an unknown status
            // instead of allowing a deletion.
            return DeleteState.Ignore;
        }
    }

    private void UpdateProcessedState(FileCleanUpQueueItem queueItem, FileInfo tempFile)
    {
        queueItem.IsProcessed = true;
        // The record is written back with the flag set, so later runs skip the item lookup for it.
        _fileOperations.WriteFile(tempFile.FullName, queueItem);
    }
}
