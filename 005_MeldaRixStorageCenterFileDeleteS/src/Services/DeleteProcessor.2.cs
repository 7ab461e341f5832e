/*
 * Sweeps a storage folder, removing entries older than a cutoff computed as now minus a duration.
 * ProcessDeletion picks one of three sweeps by mode. Files mode deletes top-level files by last
 * write time, and first checks "FailedUpload" queue records with the item service, sending some to
 * the delete queue. Folders mode deletes whole immediate subdirectories by last write time.
 * FileTree mode deletes files anywhere below the path by creation time. Each sweep logs a failure
 * for one entry and moves on to the next.
 */
using System.Collections;
using System.Net;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.FileCleanup.Model;
using MeldaRix.Libraries.StorageCenter.FileOperations;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;

namespace MeldaRix.StorageCenter.FileDeleteService.Services;

public class DeleteProcessor : IDeleteProcessor
{
    private readonly ILogger<DeleteProcessor> _logger;
    private readonly IFileOperations _fileOperations;
    private readonly IItemService _itemService;
    private readonly IQueueOperations _queueOperations;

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

    /// <summary>
    /// Turns duration into a cutoff through GetMinAge and passes it to the sweep for mode; a mode
    /// outside the three cases does nothing. Folders and FileTree report a missing path through
    /// LogPathDoesNotExist, while Files relies on DoFiles returning without logging. Exceptions
    /// that escape a sweep are logged here and not rethrown, so the caller never sees a failure.
    /// </summary>
    public void ProcessDeletion(string path, FileDeleteMode mode, TimeSpan duration, bool quiet = false)
    {
        try
        {
            switch (mode)
            {
                case FileDeleteMode.Files:
                {
                    DoFiles(path, GetMinAge(duration), MatchString);

                    break;
                }
                case FileDeleteMode.Folders:
                {
                    if (!Directory.Exists(path))
                    {
                        LogPathDoesNotExist(path, quiet);
                        return;
                    }

                    DoFolders(path, GetMinAge(duration));

                    break;
                }
                case FileDeleteMode.FileTree:
                {
                    // This inner catch logs FileTree failures under its own message, and control
                    // still reaches the break, so the outer catch only sees failures from the
                    // other modes.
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

                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception");
        }
    }

    /// <summary>
    /// Anything older than the returned instant is eligible; for example, a duration of 2 hours
    /// evaluated at 15:00 gives a cutoff of 13:00 the same day.
    /// </summary>
    private DateTime GetMinAge(TimeSpan ts)
    {
        return DateTime.Now - ts;
    }

    private string MatchString => Compatibility.IsUnix ? "*" : "*.*";

    /// <summary>
    /// With quiet set, a missing path is routine and is logged at information level instead of
    /// error.
    /// </summary>
    private void LogPathDoesNotExist(string path, bool quiet)
    {
        var message = "'" + path + "' does not exist";
        if (quiet)
        {
            _logger.LogInformation(message);
        }
        else
        {
            _logger.LogError(message);
        }
    }

    /// <summary>
    /// Only files directly in folderPath that match matchString are examined; subfolders are not
    /// visited. Files skipped with continue below are counted as neither deleted nor retained, so
    /// the totals can add up to fewer than the files found.
    /// </summary>
    private void DoFiles(string folderPath, DateTime minAge, string matchString)
    {
        const bool useReadonlyPeekAhead = false;
        // In Files mode a missing folder ends the sweep with no log entry.
        if (!Directory.Exists(folderPath))
        {
            return;
        }

        int deletedCount = 0;
        int retainedCount = 0;
        long deleteBytesCount = 0;
        long retainedBytesCount = 0;
        _logger.LogInformation($"FileCleaner::DoFiles Cleaning out files in '{folderPath}', min age = {minAge:s}, match='{matchString}'...");
        DirectoryInfo parentDir = new DirectoryInfo(folderPath);


        var files = parentDir.GetFiles(matchString);
        Array.Sort(files, new FileInfoLastWriteTimeComparer());

        int readOnlyEndIndex = 0;
        int filesCount = files.Length;
        foreach(var file in files)
        {
            try
            {
                // A FailedUpload record is left alone until it is at least a day old. If it is
                // unprocessed, its item's delete state decides what happens next. Unless control
                // leaves through continue, the record file itself then falls through to the normal
                // age test below.
                if (file.Name.StartsWith("FailedUpload"))
                {
                    var queueItem = _fileOperations.ReadFile<FileCleanUpQueueItem>(file.FullName);
                    // The cutoff is midnight at the start of yesterday; run any time on the 10th,
                    // a record inserted at 23:00 on the 8th qualifies, and one inserted at 01:00
                    // on the 9th is skipped.
                    if (DateTime.Today.AddDays(-1).Ticks >= queueItem.InsertDateInTicks)
                    {
                        if (queueItem.IsProcessed == false)
                        {
                            var deleteState = GetDeleteStateForItem(queueItem.ItemId, queueItem.BaseUri);
                            _logger.LogInformation($"FileCleaner::DoFiles DeleteState for item - {queueItem.ItemId} is {deleteState}");
                            switch (deleteState)
                            {
                                case DeleteState.Delete:
                                    // The record is marked processed only when enqueuing succeeds.
                                    // On failure the record stays unprocessed and untouched, so
                                    // the next run tries to enqueue it again.
                                    if(_queueOperations.AddItemToDeleteQueue(queueItem.InsertDateInTicks, queueItem.PrimaryStorageBasePath, queueItem.FilePath))
                                    {
                                        UpdateProcessedState(queueItem, file);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                    break;
                                case DeleteState.DontDelete:
                                    // The item still exists, so nothing is enqueued; marking the
                                    // record processed stops later runs from asking the item
                                    // service again.
                                    UpdateProcessedState(queueItem, file);
                                    break;
                                case DeleteState.Ignore:
                                    {
                                        // An undecidable record is kept for up to 14 days; after
                                        // that, break drops it through to the age test so it can
                                        // be deleted while still unprocessed.
                                        if(DateTime.Today.AddDays(-14).Ticks >= queueItem.InsertDateInTicks)
                                        {
                                            break;
                                        }
                                        continue;
                                    }
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                // With the constant above false, a file is deleted when its last write time is
                // before minAge; with a 7-day duration at noon on the 10th, a file written at
                // 11:59 on the 3rd goes and one written at 12:01 stays.
                bool shouldDelete;
                if (useReadonlyPeekAhead)
                {
                    shouldDelete = readOnlyEndIndex < filesCount;
                    readOnlyEndIndex++;
                }
                else
                {
                    shouldDelete = file.LastWriteTime < minAge;
                }
                if (shouldDelete)
                {
                    deletedCount++;
                    deleteBytesCount += file.Length;
                    // Resetting attributes to Normal clears a read-only flag, which would
                    // otherwise make FileInfo.Delete throw on Windows.
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                    _logger.LogInformation("Files Deleted " + file.Name);
                }
                else
                {
                    retainedCount++;
                    retainedBytesCount += file.Length;
                }
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "DoFiles Exception");
            }
        }
        if (deletedCount == 0)
        {
            _logger.LogInformation("No files deleted.");
        }

        _logger.LogInformation($"Files Deleted: {deletedCount} files, {deleteBytesCount:#,0} bytes");
        _logger.LogInformation($"Files Retained: {retainedCount} files, {retainedBytesCount:#,0} bytes");
    }

    /// <summary>
    /// Only immediate subdirectories are judged, by their own last write time, and each qualifying
    /// one is deleted with all of its contents.
    /// </summary>
    private void DoFolders(string folderPath, DateTime minAge)
    {
        int deletedCount = 0;
        int retainedCount = 0;
        _logger.LogInformation($"DoFolders Cleaning out directories in '{folderPath}', min age = {minAge:s}");

        if (!Directory.Exists(folderPath))
        {
            _logger.LogError($"DoFolders '{folderPath}' is not a valid directory");
            return;
        }

        foreach (DirectoryInfo subDir in new DirectoryInfo(folderPath).EnumerateDirectories())
        {
            if (subDir == null)
            {
                _logger.LogError($"DoFolders null sub-dir reference");
            }
            else
            {
                var deleted = false;
                try
                {
                    // Refresh re-reads the directory from disk, so Exists and LastWriteTime
                    // reflect its state now and not when enumeration captured it.
                    subDir.Refresh();
                    var exists = subDir.Exists;
                    var lastWriteTime = subDir.LastWriteTime;
                    if (exists && lastWriteTime < minAge)
                    {
                        // Only the directory's own attributes are reset; read-only files inside it
                        // can still make the recursive delete fail, and that failure is logged
                        // below.
                        subDir.Attributes = FileAttributes.Normal;
                        subDir.Delete(true);
                        deleted = true;
                        _logger.LogInformation($"DoFolders Deleted {subDir.Name}");
                    }

                    _logger.LogInformation($"DoFolders {DateTime.Now:s} Dir: '{subDir.Name}'. Exists: {exists}. Last WriteTime: {subDir.LastWriteTime:G}. Age: {DateTime.Now - subDir.LastWriteTime:g}. Deleted: {deleted}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"DoFolders dir: {subDir} Exception");
                }
                finally
                {
                    // The tally runs in finally, so a directory whose check or delete threw is
                    // still counted, as retained.
                    if (deleted)
                    {
                        deletedCount++;
                    }
                    else
                    {
                        retainedCount++;
                    }
                }
            }
        }

        _logger.LogInformation($"DoFolders Deleted: {deletedCount} dirs, Retained: {retainedCount} dirs");
    }

    /// <summary>
    /// Unlike DoFiles, age here is judged by creation time, and only files are removed; the folders
    /// of the tree are left in place, even when empty.
    /// </summary>
    private void DoFileTree(string folderPath, DateTime minAge)
    {
        var masterList = GenerateMasterList(folderPath);
        Array.Sort(masterList, new FileInfoAgeComparer());
        int deletedCount = 0;
        foreach (FileInfo file in masterList)
        {
            try
            {
                if (file.CreationTime < minAge)
                {
                    deletedCount++;
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                    _logger.LogInformation("DoFiles: Deleted " + file.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"DoFiles Exception");
            }
        }
        if (deletedCount == 0)
        {
            _logger.LogInformation("DoFileTree: No files deleted.");
        }

        _logger.LogInformation($"DoFileTree::Deleted: {deletedCount} files");
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, starting at the root. A directory whose
    /// listing throws is logged and its subtree is lost; if GetFiles succeeded and GetDirectories
    /// threw, its files are kept but its subdirectories are not visited.
    /// </summary>
    private FileInfo[] GenerateMasterList(string folderPath)
    {
        ArrayList fileArray = new ArrayList();
        Stack stack = new Stack();

        DirectoryInfo root = new DirectoryInfo(folderPath);
        stack.Push(root);
        while (stack.Count > 0)
        {
            DirectoryInfo current = (DirectoryInfo)stack.Pop();
            try
            {
                // push the subdirs using Directory.GetFiles && Directory.GetDirectories
                foreach (string str in Directory.GetFiles(current.FullName, "*.*"))
                {
                    FileInfo file = new FileInfo(str);
                    fileArray.Add(file);
                }

                DirectoryInfo tempDir = new DirectoryInfo(current.FullName);
                foreach (DirectoryInfo di in tempDir.GetDirectories())
                {
                    stack.Push(di);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GenerateMasterList Exception");
            }
        }
        _logger.LogInformation($"FileCleaner::GenerateMasterList masterList.Count = {fileArray.Count}");
        // ToArray with typeof(FileInfo) builds a typed array, which the cast to FileInfo[]
        // requires.
        return (FileInfo[])fileArray.ToArray(typeof(FileInfo));
    }

    /// <summary>
    /// Maps the item lookup to a decision. OK means the item still exists (DontDelete), and
    /// NotFound means it is gone (Delete). Any other status, or an exception from the call, yields
    /// Ignore.
    /// </summary>
    private DeleteState GetDeleteStateForItem(string itemId, string baseUri)
    {
        try
        {
            switch (_itemService.GetItem(baseUri, itemId).HttpStatusCode)
            {
                case HttpStatusCode.OK:
                    return DeleteState.DontDelete;
                case HttpStatusCode.NotFound:
                    return DeleteState.Delete;
                default:
                    return DeleteState.Ignore;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ValidateItemToDelete - " + baseUri + " Exception");
            return DeleteState.Ignore;
        }
    }

    /// <summary>
    /// Writes the record back to its own file, so on later runs IsProcessed is true and the record
    /// goes straight to the age test.
    /// </summary>
    private void UpdateProcessedState(FileCleanUpQueueItem queueItem, FileInfo tempFile)
    {
        queueItem.IsProcessed = true;
        _fileOperations.WriteFile(tempFile.FullName, queueItem);
    }

    private enum DeleteState
    {
        Delete,
        DontDelete,
        Ignore,
    }
}
