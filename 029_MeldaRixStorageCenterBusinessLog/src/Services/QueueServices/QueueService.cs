/*
 * Keeps a registry of queues as a JSON list in one file, plus one directory per queue under a
 * local parent directory. Every read goes through GetExistingQueueListFromDiskAsync, which returns
 * a copy of a list held in a shared in-memory cache, or parses the file and caches the result.
 * Every write goes through StoreQueueListToDiskAsync, which clears the cache first. Create, update
 * and delete each open the list file exclusively and read it through that same stream. They change
 * the list, rewind, rewrite, and truncate the file to the new byte length. Exceptions are caught,
 * and callers get null or false instead.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices
{
    /// <summary>
    /// Queue ids are matched by exact, case-sensitive string equality.
    /// </summary>
    public class QueueService : IQueueService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<QueueService> _logger;
        private readonly IFileUtility _fileUtility;
        private readonly IQueueUtility _queueUtility;

        /// <summary>
        /// Builds the default logger, file utility and queue utility for callers that do not inject
        /// them.
        /// </summary>
        public QueueService() : this(new SzcLogger<QueueService>(), new FileUtility(), new QueueUtility()) { }


        /// <summary>
        /// A process-wide singleton, so every QueueService instance reads the same cached list, and
        /// a write through any instance invalidates it for all.
        /// </summary>
        private readonly ICacheProvider QueueCache = InMemoryCacheProvider.Instance;

        public QueueService(Microsoft.Extensions.Logging.ILogger<QueueService> logger, IFileUtility fileUtility, IQueueUtility queueUtility)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _queueUtility = queueUtility ?? throw new ArgumentNullException(nameof(queueUtility));
        }

        /// <summary>
        /// Returns the parsed list, or null when the file had to be created, could not be read, or
        /// an exception occurred, so an empty registry and a failure can both reach the caller as
        /// null.
        /// </summary>
        public async Task<List<MeldaRixApiV1Queue>> GetListAsync()
        {
            _logger.LogDebug("GetListAsync - Enter");
            List<MeldaRixApiV1Queue> queueList = null;
            try
            {
                string listOfQueuesPath = _queueUtility.GetPathToListOfQueuesFile();

                // Creating the file here lets later create calls open it with FileMode.Open, but
                // this call still reports null, not an empty list.
                if (!File.Exists(listOfQueuesPath))
                {
                    await CreateEmptyListOfQueues(listOfQueuesPath);
                    _logger.LogDebug("GetListAsync - No Queues found");
                    return queueList;
                }


                queueList = await GetExistingQueueListFromDiskAsync(listOfQueuesPath);

                if (queueList == null)
                {
                    _logger.LogDebug("GetListAsync - No Queues found. Cannot read Queues fil");
                    return queueList;
                }
            }
            catch (Exception ex)
            {
                // ThreadAbortException is caught but not logged; every other exception is logged
                // and the method returns whatever queueList held.
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    _logger.LogError(ex, "GetListAsync - No Queues found");
                }
            }

            _logger.LogDebug("GetListAsync - Exit");
            return queueList;
        }

        public async Task<MeldaRixApiV1Queue> GetByIdAsync(string id)
        {
            _logger.LogDebug("GetByIdAsync - Enter");
            MeldaRixApiV1Queue queue = null;

            try
            {
                string listOfQueuesPath = _queueUtility.GetPathToListOfQueuesFile();
                // Find returns the first queue whose Id equals the argument, or null when none
                // does.
                queue = (await GetExistingQueueListFromDiskAsync(listOfQueuesPath)).Find(Queue => Queue.Id == id);

                if (queue == null)
                {
                    _logger.LogDebug("GetByIdAsync - Queue {Id} not found", id);
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    _logger.LogError(ex, "GetByIdAsync - Could not get Queue {Id}", id);
                }
            }

            _logger.LogDebug("GetByIdAsync - Exit");
            return queue;
        }

        public async Task<List<MeldaRixApiV1Queue>> CreateAsync(string id, string name, string operation)
        {
            _logger.LogDebug("CreateAsync - Enter");
            List<MeldaRixApiV1Queue> queueList = null;
            // The id is checked before the try block and before any file or directory is touched,
            // so an id that resolves outside the queue parent leaves no trace on disk.
            string queuePath = GetQueuePath(id);
            if (queuePath == null)
            {
                _logger.LogError("CreateAsync - Queue {Id} not created. Invalid queue id", id);
                _logger.LogDebug("CreateAsync - Exit");
                return queueList;
            }
            try
            {
                string queuesFilePath = _queueUtility.GetPathToListOfQueuesFile();
                // The list file must exist because the FileStream below uses FileMode.Open.
                if (!File.Exists(queuesFilePath))
                {
                    await CreateEmptyListOfQueues(queuesFilePath);
                }

                // Duplicates are detected by the directory's presence, not by searching the list,
                // and the method returns null in that case.
                if (Directory.Exists(queuePath))
                {
                    _logger.LogDebug("CreateAsync - Queue {Id} not created. This queue already exists", id);
                    return queueList;
                }

                // The directory is created before the list is updated, so each later failure path
                // removes it again to keep the two in step.
                Directory.CreateDirectory(queuePath);

                // FileShare.None keeps other opens of the list file out for the whole
                // read-modify-write.
                using (FileStream fileStream = new FileStream(queuesFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    // Passing the reader makes the read use this locked stream instead of opening
                    // the file again.
                    queueList = await GetExistingQueueListFromDiskAsync(queuesFilePath, reader);

                    if (queueList == null)
                    {
                        _logger.LogError("CreateAsync - Queue {Id} not created. Problem reading listOfQueues file", id);
                        _queueUtility.DeleteQueueDirectoryIfExists(queuePath, false);
                        return queueList;
                    }

                    queueList.Add(new MeldaRixApiV1Queue(id, name, operation));

                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        // Rewinds because reading moved the position forward, so the new JSON
                        // overwrites from the first byte.
                        fileStream.Seek(0, SeekOrigin.Begin);
                        int dataWritten = await StoreQueueListToDiskAsync(queueList, writer);

                        await fileStream.FlushAsync();
                        // Trims bytes left over from a longer old content; for example, a 120-byte
                        // old file rewritten with 90 bytes keeps only the first 90.
                        fileStream.SetLength(dataWritten);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    // A failed create returns null rather than a half-updated list, and the queue
                    // directory just created is removed.
                    queueList = null;
                    _logger.LogError(ex, "CreateAsync - Queue {Id} not created", id);
                    _queueUtility.DeleteQueueDirectoryIfExists(queuePath, false);
                }
            }

            _logger.LogDebug("CreateAsync - Exit");
            return queueList;
        }

        public async Task<List<MeldaRixApiV1Queue>> UpdateAsync(string id, string name, string operation)
        {
            _logger.LogDebug("UpdateAsync - Enter");
            List<MeldaRixApiV1Queue> queueList = null;
            string queuesFilePath = _queueUtility.GetPathToListOfQueuesFile();

            try
            {
                // OpenOrCreate means a missing list file is created empty here instead of causing
                // an open failure.
                using (FileStream fileStream = new FileStream(queuesFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    queueList = await GetExistingQueueListFromDiskAsync(queuesFilePath, reader);

                    var queueToUpdate = queueList.Find(Queue => Queue.Id == id);
                    // Not-found returns the list unchanged, not null, so the caller sees no write
                    // happened only by checking its contents.
                    if (queueToUpdate == null)
                    {
                        _logger.LogDebug("UpdateAsync - Queue {Id} could not be updated. This queue not found", id);
                        return queueList;
                    }

                    // The found item is changed in place, and the whole list is then written back.
                    queueToUpdate.Name = name;
                    queueToUpdate.Operation = operation;

                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        fileStream.Seek(0, SeekOrigin.Begin);
                        int dataWritten = await StoreQueueListToDiskAsync(queueList, writer);

                        await fileStream.FlushAsync();
                        fileStream.SetLength(dataWritten);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    queueList = null;
                    _logger.LogError(ex, "UpdateAsync - Queue {Id} could not be updated", id);
                }
            }

            _logger.LogDebug("UpdateAsync - Exit");
            return queueList;
        }

        public async Task<bool> DeleteAsync(string id)
        {
            _logger.LogDebug("DeleteAsync - Enter");
            bool isQueueDeleted = false;
            string queuesFilePath = _queueUtility.GetPathToListOfQueuesFile();

            try
            {
                string queuePath = GetQueuePath(id);
                if (queuePath == null)
                {
                    _logger.LogError("DeleteAsync - Queue {Id} could not be deleted. Invalid queue id", id);
                    return isQueueDeleted;
                }

                // FileMode.Open makes a missing list file throw; the exception is logged and the
                // method returns false.
                using (FileStream fileStream = new FileStream(queuesFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    List<MeldaRixApiV1Queue> queueList = await GetExistingQueueListFromDiskAsync(queuesFilePath, reader);

                    var queueToDelete = queueList.Find(Queue => Queue.Id == id);
                    if (queueToDelete == null)
                    {
                        _logger.LogDebug("DeleteAsync - Queue {Id} could not be deleted. This queue not found", id);
                        return isQueueDeleted;
                    }

                    queueList.Remove(queueToDelete);

                    using (StreamWriter writer = new StreamWriter(fileStream))
                    {
                        fileStream.Seek(0, SeekOrigin.Begin);
                        // The list is rewritten before the directory is removed, and success is
                        // flagged only after both steps complete.
                        int dataWritten = await StoreQueueListToDiskAsync(queueList, writer);

                        await fileStream.FlushAsync();
                        fileStream.SetLength(dataWritten);
                    }

                    _queueUtility.DeleteQueueDirectoryIfExists(queuePath, true);

                    isQueueDeleted = true;
                }
            }
            catch (Exception ex)
            {
                if (ex.GetType() != typeof(System.Threading.ThreadAbortException))
                {
                    _logger.LogError(ex, "DeleteAsync - Queue {Id} could not be deleted", id);
                }
            }

            _logger.LogDebug("DeleteAsync - Exit");
            return isQueueDeleted;
        }

        /// <summary>
        /// Returns the full directory path for an id, or null when it does not lie strictly below
        /// the queue parent. With parent /data/queues, id q1 gives /data/queues/q1. An id of
        /// ../queues2/x resolves to /data/queues2/x and fails the prefix test, and an id of "."
        /// resolves to the parent itself and fails the length test.
        /// </summary>
        private string GetQueuePath(string id)
        {
            string queuesParentDir = _queueUtility.GetPathToLocalQueue();
            // An empty or null parent falls back to the current working directory.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(queuesParentDir) ? "." : queuesParentDir);
            string queuePath = Path.GetFullPath(Path.Combine(baseDir, id));
            // The parent is compared with a trailing separator, so ids such as "../q2" do not pass
            // when a sibling folder shares the parent's name prefix, and the parent itself fails.
            string basePrefix = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The ordinal comparison is case-sensitive even on file systems that ignore case.
            if (!queuePath.StartsWith(basePrefix, StringComparison.Ordinal) || queuePath.Length == basePrefix.Length)
            {
                return null;
            }
            return queuePath;
        }

        /// <summary>
        /// File.Create overwrites any existing file. GetBytes does not emit the encoding's
        /// byte-order mark, so only the JSON text is written: an object whose value array is empty.
        /// </summary>
        private async Task CreateEmptyListOfQueues(string queuesFilePath)
        {
            using (FileStream fileStream = File.Create(queuesFilePath))
            {
                byte[] defaultDataStore = new UTF8Encoding(true).GetBytes("{\"value\":[]}");
                await fileStream.WriteAsync(defaultDataStore, 0, defaultDataStore.Length);
            }
        }

        /// <summary>
        /// Read queue list from the listOfQueues file.
        /// </summary>
        /// <param name="filePath">Path to the file to read.</param>
        /// <param name="reader">Reader to read contents from file.</param>
        /// <returns>
        /// Returns list of queues if successfully read from the file. Otherwise returns null.
        /// </returns>
        private async Task<List<MeldaRixApiV1Queue>> GetExistingQueueListFromDiskAsync(string filePath, StreamReader reader = null)
        {
            // try to get from cache
            if (QueueCache.Get<List<MeldaRixApiV1Queue>>("rest_queue_ExistingQueueList") is List<MeldaRixApiV1Queue> list)
            {
                // A shallow copy, so callers can add or remove items without changing the cached
                // list. The items themselves are the same objects the cache holds.
                return new List<MeldaRixApiV1Queue>(list);
            }

            string fileData = await _fileUtility.ReadFromFileAsync(filePath, reader);

            // Nothing is cached on an unreadable file, so the next call tries the disk again.
            if (string.IsNullOrEmpty(fileData))
            {
                _logger.LogError("GetExistingQueueListFromDiskAsync - Could not read listOfQueues file");
                return null;
            }

            List<MeldaRixApiV1Queue> existingQueues = _queueUtility.GetStorageCenterQueueDataFromJson<List<MeldaRixApiV1Queue>>(fileData);

            // When parsing yields null, an empty list is cached while this call returns null. A
            // repeat call within the TTL then returns an empty list instead.
            QueueCache.Set("rest_queue_ExistingQueueList", new List<MeldaRixApiV1Queue>(existingQueues ?? []), _queueUtility.GetQueueCacheTTL());

            return existingQueues;
        }

        /// <summary>
        /// Write given queue list to the file (overwrites existing contents of the file).
        /// </summary>
        /// <param name="queueList">List of queues.</param>
        /// <param name="writer">Writer to write contents to file.</param>
        /// <returns>
        /// Length of the data written to file.
        /// </returns>
        private async Task<int> StoreQueueListToDiskAsync(List<MeldaRixApiV1Queue> queueList, StreamWriter writer)
        {
            // The cache is cleared before any check, so even a write that ends early forces the
            // next read to parse the file.
            QueueCache.ClearAll();

            string listOfQueuesPath = _queueUtility.GetPathToListOfQueuesFile();

            if (!File.Exists(listOfQueuesPath))
            {
                _logger.LogError("StoreQueueListToDiskAsync - listOfQueues file not found");
                return 0;
            }

            SFStorageCenterQueueData<List<MeldaRixApiV1Queue>> storageCenterQueueData = new SFStorageCenterQueueData<List<MeldaRixApiV1Queue>>(queueList, false);
            string jsonData = _queueUtility.SetStorageCenterQueueDataToJson(storageCenterQueueData);

            // On a return of 0, callers pass it to SetLength and the list file ends up empty.
            if (string.IsNullOrEmpty(jsonData))
            {
                _logger.LogError("StoreQueueListToDiskAsync - listOfQueues file not updated");
                return 0;
            }

            // The returned count is in the writer's encoding and excludes any preamble.
            await _fileUtility.WriteToFileAsync(jsonData, listOfQueuesPath, writer);
            // Length in bytes of the encoded JSON, which callers use to truncate the file.
            return writer.Encoding.GetByteCount(jsonData);
        }

    }
}
