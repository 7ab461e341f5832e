using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.BusinessLogic.Services.QueueServices
{
    /// <summary>
    /// Keeps each item as one file named after its id inside the folder of its queue (the folder
    /// QueueService creates under the local Queue folder). The file holds the JSON the queue page
    /// builds for the item: {"error":false,"value":{"id":..,"operation":..,"DataBlob":..,"version":..}}.
    /// </summary>
    public class QueueItemService : IQueueItemService
    {
        private readonly ILogger<QueueItemService> _logger;
        private readonly IFileUtility _fileUtility;
        private readonly IQueueUtility _queueUtility;

        public QueueItemService() : this(new SzcLogger<QueueItemService>(), new FileUtility(), new QueueUtility()) { }

        public QueueItemService(ILogger<QueueItemService> logger, IFileUtility fileUtility, IQueueUtility queueUtility)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _queueUtility = queueUtility ?? throw new ArgumentNullException(nameof(queueUtility));
        }

        public async Task<MeldaRixApiV1QItem> GetAsync(string queueId, string itemId)
        {
            string itemPath = GetItemPath(queueId, itemId);
            if (!File.Exists(itemPath))
            {
                _logger.LogDebug("GetAsync - Item {ItemId} not found in queue {QueueId}", itemId, queueId);
                return null;
            }

            return ToQueueItem(queueId, await ReadItemAsync(itemPath));
        }

        /// <summary>
        /// Oldest items first. The search pattern is matched against item ids as a file-name
        /// prefix pattern; a topNumber of 0 or less returns every match. A missing queue gives null.
        /// </summary>
        public async Task<List<MeldaRixApiV1QItem>> GetItemsAsync(string queueId, string searchPattern, int topNumber = 0)
        {
            string queuePath = GetQueuePath(queueId);
            if (!Directory.Exists(queuePath))
            {
                _logger.LogDebug("GetItemsAsync - Queue {QueueId} not found", queueId);
                return null;
            }

            IEnumerable<FileInfo> files = new DirectoryInfo(queuePath)
                .GetFiles(string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern + "*")
                .OrderBy(f => f.CreationTimeUtc)
                .ThenBy(f => f.Name, StringComparer.Ordinal);
            if (topNumber > 0)
            {
                files = files.Take(topNumber);
            }

            var items = new List<MeldaRixApiV1QItem>();
            foreach (var file in files)
            {
                try
                {
                    var item = ToQueueItem(queueId, await ReadItemAsync(file.FullName));
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
                catch (IOException ex)
                {
                    // An item still held by an update when the read stops waiting is left out of this list.
                    _logger.LogDebug(ex, "GetItemsAsync - Could not read item {ItemFile}", file.Name);
                }
            }

            return items;
        }

        /// <summary>
        /// False when the queue does not exist or the item already exists in it.
        /// </summary>
        public async Task<bool> CreateAsync(string queueItemData, string queueId, string itemId)
        {
            if (!Directory.Exists(GetQueuePath(queueId)))
            {
                _logger.LogDebug("CreateAsync - Queue {QueueId} not found", queueId);
                return false;
            }

            try
            {
                // CreateNew fails when the item exists, so two creates of one id cannot both win.
                using (var fileStream = new FileStream(GetItemPath(queueId, itemId), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fileStream))
                {
                    await writer.WriteLineAsync(queueItemData);
                }
                return true;
            }
            catch (IOException ex)
            {
                _logger.LogDebug(ex, "CreateAsync - Item {ItemId} not created in queue {QueueId}", itemId, queueId);
                return false;
            }
        }

        /// <summary>
        /// The stored item is replaced only while its version is still the one the caller read
        /// (itemVersion); a caller holding an older copy loses. The file stays locked from the
        /// read to the write.
        /// </summary>
        public async Task<bool> UpdateAsync(string queueItemData, string queueId, string itemId, string itemLockServerID, string itemLockTimeStamp, string itemVersion)
        {
            string itemPath = GetItemPath(queueId, itemId);
            if (!File.Exists(itemPath))
            {
                _logger.LogDebug("UpdateAsync - Item {ItemId} not found in queue {QueueId}", itemId, queueId);
                return false;
            }

            try
            {
                using (var fileStream = new FileStream(itemPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                using (var reader = new StreamReader(fileStream))
                {
                    var stored = ToQueueItem(queueId, await _fileUtility.ReadFromFileAsync(itemPath, reader));
                    if (stored == null || !string.Equals(stored.Version, itemVersion, StringComparison.Ordinal))
                    {
                        _logger.LogDebug("UpdateAsync - Item {ItemId} in queue {QueueId} changed (version {Stored}, caller {Version}); lock by {LockServer} at {LockTime} refused",
                            itemId, queueId, stored?.Version, itemVersion, itemLockServerID, itemLockTimeStamp);
                        return false;
                    }

                    using (var writer = new StreamWriter(fileStream))
                    {
                        fileStream.Seek(0, SeekOrigin.Begin);
                        await _fileUtility.WriteToFileAsync(queueItemData, itemPath, writer);
                        await writer.FlushAsync();
                        fileStream.SetLength(fileStream.Position);
                    }
                }
                return true;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "UpdateAsync - Item {ItemId} in queue {QueueId} could not be updated", itemId, queueId);
                return false;
            }
        }

        public bool Delete(string queueId, string itemId)
        {
            string itemPath = GetItemPath(queueId, itemId);
            try
            {
                if (!File.Exists(itemPath))
                {
                    return false;
                }
                File.Delete(itemPath);
                return true;
            }
            catch (IOException ex)
            {
                _logger.LogError(ex, "Delete - Item {ItemId} in queue {QueueId} could not be deleted", itemId, queueId);
                return false;
            }
        }

        /// <summary>
        /// -1 when the queue does not exist.
        /// </summary>
        public int GetItemsCount(string queueId)
        {
            string queuePath = GetQueuePath(queueId);
            return Directory.Exists(queuePath) ? Directory.GetFiles(queuePath).Length : -1;
        }

        /// <summary>
        /// An update holds the item's file with FileShare.None from its read to its write, and an
        /// item may be deleted after its File.Exists check: a read meanwhile fails with an
        /// IOException and is tried again, briefly, so it waits for the update, and an item deleted
        /// meanwhile reads as missing (an empty string, as for any missing file).
        /// </summary>
        private async Task<string> ReadItemAsync(string itemPath)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await _fileUtility.ReadFromFileAsync(itemPath, null);
                }
                catch (IOException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        private string GetQueuePath(string queueId)
        {
            return Path.Combine(_queueUtility.GetPathToLocalQueue(), queueId);
        }

        private string GetItemPath(string queueId, string itemId)
        {
            return Path.Combine(GetQueuePath(queueId), itemId);
        }

        /// <summary>
        /// Reads the stored keys (the queue page's response keys) back into the model.
        /// </summary>
        private MeldaRixApiV1QItem ToQueueItem(string queueId, string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            var value = JObject.Parse(json)["value"] as JObject;
            if (value == null)
            {
                return null;
            }

            return new MeldaRixApiV1QItem
            {
                QId = queueId,
                QItemID = (string)value["id"],
                SourceOpr = (string)value["operation"],
                CreateTimeStamp = (string)value["CreateTimestamp"],
                LockTimeStamp = (string)value["LockTimestamp"],
                LockServerID = (string)value["LockServerID"],
                UserID = (string)value["UserID"],
                ErrorCode = (string)value["ErrorCode"],
                ErrorMsg = (string)value["ErrorMsg"],
                RetryTimeStamp = (string)value["RetryTimeStamp"],
                ItemBlob = (string)value["DataBlob"],
                Version = (string)value["version"]
            };
        }
    }
}
