/*
 * Deletes files and folders under a path by age, by count or by a cumulative size limit, with a
 * simulation mode that only logs what would be removed. The file methods either scan one folder
 * with a pattern or build a recursive list through GenerateMasterList, sort it, then walk it and
 * decide per file, logging each failure so one bad file doesn't stop the walk. Files named
 * FailedUpload are first read as queue items and checked through GetDeleteStateForItem and the
 * item service; they may be added to a delete queue and marked processed before the normal rule
 * applies. The two size-limit methods share static _tmpMaxSize and _currSize, so the limit set by
 * the first size-based call and the running total carry over to later calls in the same process.
 */
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using static Cleanup.FileCleaner;
using FileDeleteService;
using MeldaRix.Libraries.FileCleanup.Model;
using MeldaRix.Libraries.StorageCenter.FileOperations;

namespace Cleanup
{
    internal partial class FileCleaner
    {
        /// <summary>
        /// Result of checking a failed-upload queue item against the item service; it decides
        /// whether the item goes to the delete queue, is only marked processed, or is left for a
        /// later run.
        /// </summary>
        private enum DeleteState
        {
            /// <summary>
            /// Item service answered NotFound, so the stored file is queued for deletion.
            /// </summary>
            Delete,
            /// <summary>
            /// Item service answered OK, so the queue item is only marked processed.
            /// </summary>
            DontDelete,
            /// <summary>
            /// Any other status or an exception; the item stays unprocessed.
            /// </summary>
            Ignore
        }

        /// <summary>
        /// Set by the first size-based call, either DoFileTree with maxsize or DoFiles with
        /// maxsize; after that _tmpMaxSize is never reassigned, so later calls keep the first limit
        /// whatever maxsize they pass.
        /// </summary>
        private static bool _hasMultiplied = false;
        /// <summary>
        /// Size limit in bytes. DoFiles(path, maxsize) stores maxsize times 2^30, while
        /// DoFileTree(path, minAge, maxsize) stores maxsize unchanged, so the unit depends on which
        /// of them ran first.
        /// </summary>
        private static long _tmpMaxSize;
        /// <summary>
        /// Running byte total that both size-based methods add to and that no method here resets,
        /// so it includes files seen in earlier calls and files already deleted; once it reaches
        /// the limit, every later file examined meets the size condition.
        /// </summary>
        private static long _currSize;
        /// <summary>
        /// Private so the class is not instantiated; all members shown are static.
        /// </summary>
        private FileCleaner()
        {
        }

        /// <summary>
        /// Each service property returns its Lazy value, so the instance is built on first access
        /// and reused afterwards.
        /// </summary>
        public static FileDeleteService.IQueueOperations QueueOperations => _queueOperations.Value;
        public static IItemService ItemService => _itemService.Value;
        public static IFileOperations FileOperations => _fileOperations.Value;

        /// <summary>
        /// Cleans only the top level of folderPath, for files matching matchString, either by age
        /// or, when minAge lies in the future, by keeping a fixed count.
        /// </summary>
        public static void DoFiles(string folderPath, DateTime minAge, string matchString)
        {
            bool deleteByCount = false;
            int fileCount = 0;

            if (!Directory.Exists(folderPath))
                return;

            // A future minAge encodes a count in its year, so year 3005 gives count 5. A future
            // date in an ordinary year yields zero or a negative count and is rejected, as is any
            // year from 4000 on.
            if (minAge > DateTime.Now)
            {
                fileCount = minAge.Year - 3000;     // 30xx => xx
                if ((fileCount <= 0) || (fileCount >= 1000))
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity, "FileCleaner::DoFiles Invalid -count value specified.");
                    return;
                }
                deleteByCount = true;
            }

            int deletedCount = 0;
            int retainedCount = 0;
            long deletedBytes = 0;
            long retainedBytes = 0;
            if (deleteByCount)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFiles Cleaning out files in '{0}', max count = {1}, match='{2}'...", folderPath, fileCount, matchString));
            }
            else
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFiles Cleaning out files in '{0}', min age = {1:s}, match='{2}'...", folderPath, minAge, matchString));
            }

            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
            FileInfo[] fileInfo = directoryInfo.GetFiles(matchString);

            System.Array.Sort(fileInfo, new FileInfoLastWriteTimeComparer());

            int index = 0;
            // In count mode, files before this index in sorted order are deleted and the last
            // fileCount are kept. With 10 files and count 3, maxindex is 7: indexes 0 to 6 go and
            // 7 to 9 stay. If the count exceeds the number of files, maxindex is negative and
            // nothing is deleted.
            int maxindex = fileInfo.Length - fileCount;
            foreach (FileInfo file in fileInfo)
            {
                try
                {
                    bool fDelete;

                    // FailedUpload files hold a serialized queue item, and handling it may skip
                    // the file for this run through continue. A skipped file is neither deleted
                    // nor counted, and it does not advance index.
                    if (file.Name.StartsWith("FailedUpload"))
                    {
                        FileCleanUpQueueItem queueItem = FileOperations.ReadFile<FileCleanUpQueueItem>(file.FullName);
                        // Items inserted after the start of yesterday are left alone until they
                        // are at least that old.
                        var lastSentenceTime = DateTime.Today.AddDays(-1);
                        if (lastSentenceTime.Ticks < queueItem.InsertDateInTicks)
                            continue;
                        if (!queueItem.IsProcessed)
                        {
                            // Only unprocessed items consult the item service; processed ones go
                            // straight to the age or count rule below.
                            var deleteState = GetDeleteStateForItem(queueItem.ItemId,queueItem.BaseUri);
                            LogManager.WriteLog(LogLevel.Error, LogMessageType.Informational,
                                string.Format("FileCleaner::DoFiles DeleteState for item - {0} is {1}", queueItem.ItemId, deleteState.ToString()));
                            switch (deleteState)
                            { 
                                case DeleteState.Delete:
                                    // The processed flag is written only when queueing succeeds;
                                    // on failure the file is skipped, so the next run tries again.
                                    if (FileCleaner.QueueOperations.AddItemToDeleteQueue(queueItem.InsertDateInTicks, queueItem.PrimaryStorageBasePath, queueItem.FilePath))
                                    {
                                        UpdateProcessedState(queueItem, file);
                                    }
                                    else
                                        continue;
                                    break;
                                case DeleteState.DontDelete:
                                    // The item still exists, so nothing is queued, but the flag is
                                    // saved so later runs skip the lookup.
                                    UpdateProcessedState(queueItem, file);
                                    break;
                                case DeleteState.Ignore:
                                    // Undecided items are kept for 14 days counted from the start
                                    // of today; older ones fall through to the normal rule without
                                    // being marked processed.
                                    lastSentenceTime = DateTime.Today.AddDays(-14);
                                    if (lastSentenceTime.Ticks < queueItem.InsertDateInTicks)
                                        continue;
                                    break;

                            }
                        }
                    }

                    // After the branch above, a FailedUpload file itself is still subject to the
                    // same age or count rule as any other file.
                    if (deleteByCount)
                    {
                        fDelete = index < maxindex;
                        index++;
                    }
                    else
                    {
                        // Age mode compares last write time, while the DoFileTree methods use
                        // creation time.
                        fDelete = file.LastWriteTime < minAge;
                    }

                    if (fDelete)
                    {
                        // Counters are raised before the deletion, so a Delete that throws is
                        // still reported as deleted; the catch below logs the exception.
                        deletedCount++;
                        deletedBytes += file.Length;
                        // In simulation the file is counted as deleted but only logged.
                        if (!Program.Simulation)
                        {
                            // Resetting attributes such as read-only first lets Delete remove the
                            // file.
                            file.Attributes = FileAttributes.Normal;
                            file.Delete();
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFiles Deleted " + file.Name);
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFiles Would delete " + file.Name);
                        }
                    }
                    else
                    {
                        retainedCount++;
                        retainedBytes += file.Length;
                    }
                }
                catch (Exception ex)
                {
                    // This per-file catch keeps one failing file from ending the loop.
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        "FileCleaner::DoFiles  Exception" + ex.Message + ex.StackTrace);
                }
            }

            if (deletedCount == 0)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    "FileCleaner::DoFiles No files deleted.");
            }

            if (Program.Simulation)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFiles Simulation"));
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                string.Format("FileCleaner::DoFiles Deleted: {0} files, {1:#,0} bytes", deletedCount, deletedBytes));
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                string.Format("FileCleaner::DoFiles Retained: {0} files, {1:#,0} bytes", retainedCount, retainedBytes));

        }

        /// <summary>
        /// Recursive cleanup by creation time and running size: a file older than minAge is deleted
        /// only once the total of all files examined so far, newer ones included, has reached the
        /// limit.
        /// </summary>
        public static void DoFileTree(string folderPath, DateTime minAge, long maxsize)
        {

            FileInfo[] fileInfo = (FileInfo[])GenerateMasterList(folderPath);

            //sort from oldest to newest, purge the oldest first
            System.Array.Sort(fileInfo, new FileInfoAgeComparer());
            int deletedCount = 0;
            int retainedCount = 0;
            // Here maxsize is stored as given, without the conversion DoFiles applies.
            if (!_hasMultiplied)
            {
                _tmpMaxSize = maxsize;
                _hasMultiplied = true;
            }
            foreach (FileInfo file in fileInfo)
            {
                try
                {
                    //RTC-321657 Fix cast error
                    long length = long.Parse(file.Length.ToString());
                    // Every file adds to the total, even one too new to delete. With a limit of
                    // 100 and three old files of 40 bytes, totals 40 and 80 retain and 120 deletes
                    // the third.
                    _currSize += length;
                    if (file.CreationTime < minAge)
                    {
                        if (_currSize >= _tmpMaxSize)
                        {
                            deletedCount++;
                            if (!Program.Simulation)
                            {
                                file.Attributes = FileAttributes.Normal;
                                file.Delete();
                                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                    "FileCleaner::DoFileTree Deleted " + file.Name);
                            }
                            else
                            {
                                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                    "FileCleaner::DoFileTree would delete " + file.Name +
                                    "Creation Date: " + file.CreationTimeUtc.ToString());
                            }
                        }
                        else
                        {
                            // Only old files under the limit count as retained; files newer than
                            // minAge fall in neither count.
                            retainedCount++;
                        }
                    }
                }

                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        "FileCleaner::DoFileTree  Exception" + ex.Message + ex.StackTrace);
                }
            }
            if (deletedCount == 0)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    "FileCleaner::DoFileTree No files deleted.");
            }

            if (Program.Simulation)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFileTree Simulation"));
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFileTree " + string.Format("Deleted: {0} files", deletedCount));
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFileTree " + string.Format("Retained: {0} files", retainedCount));

        }

        /// <summary>
        /// Sums the file sizes in d and in all its subdirectories by recursion; with no catch here,
        /// an exception from GetFiles or GetDirectories at any level reaches the caller.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            long size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += DirSize(di);
            }
            return size;
        }

        /// <summary>
        /// Recursive cleanup that keeps the newest files until the running size total reaches the
        /// limit and then deletes every later file.
        /// </summary>
        public static void DoFiles(string folderPath, long maxsize)
        {

            FileInfo[] fileInfo = (FileInfo[])GenerateMasterList(folderPath);

            //sort from oldest to newest, & reverse order from newest to oldest - the newest are kept and the oldest purged
            System.Array.Sort(fileInfo, new FileInfoAgeComparerLastModified());
            // Reversing puts the newest first, so the files kept are those reached before the
            // limit.
            Array.Reverse(fileInfo);
            int deletedCount = 0;
            int retainedCount = 0;

            if (!_hasMultiplied)
            {
                // maxsize is treated as gigabytes: 1048576 times 1024 is 2^30, so 5 becomes
                // 5,368,709,120 bytes.
                _tmpMaxSize = maxsize * 1048576L * 1024L; //convert to bytes max size
                _hasMultiplied = true;
            }
            foreach (FileInfo file in fileInfo)
            {
                try
                {
                    //RTC-321657 Fix cast error
                    long length = long.Parse(file.Length.ToString());
                    _currSize += length;
                    // The file that brings the total to or past the limit is itself deleted. With
                    // a 10 GB limit and newest files of 4, 4 and 3 GB, totals 4 and 8 keep, 11
                    // deletes the third, and every later file goes too because the total only
                    // grows.
                    if (_currSize >= _tmpMaxSize)
                    {
                        deletedCount++;
                        if (!Program.Simulation)
                        {
                            file.Attributes = FileAttributes.Normal;
                            file.Delete();
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFiles Deleted " + file.Name);
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFiles would delete " + file.Name +
                                "Creation Date: " + file.CreationTimeUtc.ToString());
                        }
                    }
                    else
                    {
                        retainedCount++;
                    }
                }

                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        "FileCleaner::DoFiles  Exception" + ex.Message + ex.StackTrace);
                }
            }
            if (deletedCount == 0)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    "FileCleaner::DoFiles No files deleted.");
            }

            if (Program.Simulation)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFiles Simulation"));
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFiles " + string.Format("Deleted: {0} files", deletedCount));
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFiles " + string.Format("Retained: {0} files", retainedCount));
        }

        /// <summary>
        /// Deletes every file in the tree created before minAge; the sort only sets the order of
        /// deletions and log lines.
        /// </summary>
        public static void DoFileTree(string folderPath, DateTime minAge)
        {
            FileInfo[] fileInfo = (FileInfo[])GenerateMasterList(folderPath);

            //sort from oldest to newest, purge the oldest first
            System.Array.Sort(fileInfo, new FileInfoAgeComparer());
            int deletedCount = 0;
            int retainedCount = 0;
            foreach (FileInfo file in fileInfo)
            {
                try
                {
                    if (file.CreationTime < minAge)
                    {
                        {
                            deletedCount++;
                            if (!Program.Simulation)
                            {
                                file.Attributes = FileAttributes.Normal;
                                file.Delete();
                                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                    "FileCleaner::DoFiles Deleted " + file.Name);
                            }
                            else
                            {
                                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                    "FileCleaner::DoFiles Would delete " + file.Name);
                                // retainedCount grows only in simulation, for files that would be
                                // deleted; in a real run files newer than minAge are not counted,
                                // so Retained stays zero.
                                retainedCount++;
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        "FileCleaner::DoFiles  Exception" + ex.Message + ex.StackTrace);
                }
            }
            if (deletedCount == 0)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    "FileCleaner::DoFileTree No files deleted.");
            }

            if (Program.Simulation)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFiles Simulation"));
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFiles " + string.Format("Deleted: {0} files", deletedCount));
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::DoFiles " + string.Format("Retained: {0} files", retainedCount));

        }


        /// <summary>
        /// Removes the direct subfolders of folderPath whose own last write time is before minAge,
        /// each together with everything inside it.
        /// </summary>
        public static void DoFolders(string folderPath, DateTime minAge)
        {
            int deletedCount = 0;
            int retainedCount = 0;

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFolders Cleaning out directories in '{0}', min age = {1:s}", folderPath, minAge));
            if (!Directory.Exists(folderPath))
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                    string.Format("FileCleaner::DoFolders '{0}' is not a valid directory", folderPath));
                return;
            }

            DirectoryInfo rootFolder = new DirectoryInfo(folderPath);
            // EnumerateDirectories yields lazily, so folders are read while the loop runs.
            IEnumerable<DirectoryInfo> folders = rootFolder.EnumerateDirectories();

            foreach (DirectoryInfo dir in folders)
            {
                if (dir == null)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity, "FileCleaner::DoFolders null sub-dir reference");
                    continue;
                }

                bool deleted = false;
                try
                {
                    // Refresh reloads the cached data so that Exists and LastWriteTime reflect the
                    // disk now rather than at enumeration.
                    dir.Refresh();
                    bool exists = dir.Exists;
                    // The folder's own timestamp is used, not those of files nested inside it.
                    DateTime dirLastWriteTime = dir.LastWriteTime;
                    if (exists && (dirLastWriteTime < minAge))
                    {
                        if (!Program.Simulation)
                        {
                            // Only the folder's own attributes are reset before Delete(true)
                            // removes it with its contents.
                            dir.Attributes = FileAttributes.Normal;
                            dir.Delete(true);
                            deleted = true;
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFolders Deleted " + dir.Name);
                        }
                        else
                        {
                            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                                "FileCleaner::DoFolders Would Delete " + dir.Name);
                        }
                    }

                    // One log line per folder, stamped with a sortable time; Age is now minus the
                    // last write time.
                    LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                        string.Format("FileCleaner::DoFolders {5:s} Dir: '{0}'. Exists: {1}. Last WriteTime: {2:G}. Age: {3:g}. Deleted: {4}",
                            dir.Name, exists, dir.LastWriteTime, DateTime.Now - dir.LastWriteTime, deleted,
                            DateTime.Now));
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        string.Format("FileCleaner::DoFolders dir: {0}, exception: {1} {2}", dir, ex.Message, ex.StackTrace));
                }
                finally
                {
                    // Each folder is counted once here: as deleted only after a real deletion, so
                    // folders in simulation, folders kept and folders that threw all count as
                    // retained.
                    if (deleted)
                        deletedCount++;
                    else
                        retainedCount++;
                }
            }

            if (Program.Simulation)
            {
                LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                    string.Format("FileCleaner::DoFolders Simulation"));
            }

            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                string.Format("FileCleaner::DoFolders Deleted: {0} dirs, Retained: {1} dirs", deletedCount, retainedCount));
        }

        /// <summary>
        /// Maps the item service's reply to a DeleteState: OK means the item exists, NotFound means
        /// it is gone, and anything else means undecided.
        /// </summary>
        private static DeleteState GetDeleteStateForItem(string itemId, string baseUri)
        {
            try
            {
                var item = ItemService.GetItem(baseUri, itemId);
                switch (item.HttpStatusCode)
                {
                    case HttpStatusCode.OK:
                        return DeleteState.DontDelete;
                    case HttpStatusCode.NotFound:
                        return DeleteState.Delete;
                    default:
                        return DeleteState.Ignore;

                }
            }
            //We could get permission error accessing the item which is a different error.
            catch (Exception ex)
            {
                // Any exception, including one from a null reply being dereferenced above, yields
                // Ignore, so the queue item is retried later instead of being queued for deletion.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                    $"FileCleaner::ValidateItemToDelete - {baseUri} \nException {ex}");
                return DeleteState.Ignore;
            }
        }

        /// <summary>
        /// Marks the queue item processed and writes it back to the same file, so later runs of
        /// DoFiles skip the service lookup for it.
        /// </summary>
        private static void UpdateProcessedState(FileCleanUpQueueItem queueItem, FileInfo tempFile)
        {
            queueItem.IsProcessed = true;
            FileOperations.WriteFile(tempFile.FullName, queueItem);
        }

        /// <summary>
        /// Builds a flat list of the files in folderPath and all its subfolders by a depth-first
        /// walk with an explicit stack instead of recursion.
        /// </summary>
        public static System.Array GenerateMasterList(string folderPath)
        {
            ArrayList arrayList = new ArrayList();

            Stack m_dirStk = new Stack();
            DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
            m_dirStk.Push(dirInfo);

            while (m_dirStk.Count > 0)
            {
                DirectoryInfo thisDir = (DirectoryInfo)m_dirStk.Pop();
                // A failure in one directory is logged and that directory is skipped; if it fails
                // before its subdirectories are pushed, the whole subtree is missed, and a missing
                // root gives an empty list.
                try
                {
                    string[] fileArray = Directory.GetFiles(thisDir.FullName, "*.*");
                    foreach (string fileName in fileArray)
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        arrayList.Add(fileInfo);
                    }

                    DirectoryInfo directoryInfo = new DirectoryInfo(thisDir.FullName);

                    foreach (DirectoryInfo subDir in directoryInfo.GetDirectories())
                        m_dirStk.Push(subDir);
                }

                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.AuditSecurity,
                        "FileCleaner::GenerateMasterList  Exception" + ex.Message + ex.StackTrace);
                }
            }
            LogManager.WriteLog(LogLevel.Info, LogMessageType.Informational,
                "FileCleaner::GenerateMasterList masterList.Count = " + arrayList.Count);
            // The typed ToArray returns a FileInfo[], which the callers' casts rely on.
            return arrayList.ToArray(typeof(FileInfo));
        }

        /// <summary>
        /// Lazy with its default mode is thread-safe, so even under concurrent first access only
        /// one instance is created.
        /// </summary>
        private static readonly Lazy<IQueueOperations> _queueOperations = new Lazy<IQueueOperations>(() =>
        {
            return new FileDeleteService.QueueOperations();
        });
        private static readonly Lazy<IItemService> _itemService = new Lazy<IItemService>(() =>
        {
            return new MeldaRix.Libraries.StorageCenter.V3APIUtils.ItemService(null,null);
            });
        private static readonly Lazy<IFileOperations> _fileOperations = new Lazy<IFileOperations>(() =>
        {
            return new MeldaRix.Libraries.StorageCenter.FileOperations.FileOperations();
        });


    }
}
