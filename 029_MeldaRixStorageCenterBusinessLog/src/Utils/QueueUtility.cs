/*
 * Helpers for the local queue store: paths under StorageLocation/Queue, directory removal, JSON
 * round-tripping of queue data, and the cache lifetime for queue identifiers.
 */
using System;
using MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;
using System.IO;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    public class QueueUtility : IQueueUtility
    {
        /// <summary>
        /// Non-recursive deletion throws IOException when the directory still has contents; a
        /// missing directory is ignored.
        /// </summary>
        public void DeleteQueueDirectoryIfExists(string queuePath, bool recursive = false)
        {
            if (Directory.Exists(queuePath))
            {
                Directory.Delete(queuePath, recursive);
            }
        }

        public string GetPathToListOfQueuesFile()
        {
            return Path.Combine(GetPathToLocalQueue(), "listOfQueues");
        }

        public string GetPathToLocalQueue()
        {
            // Runs the write check each time a queue path is built, so this method and
            // GetPathToListOfQueuesFile throw when the policy rejects StorageLocation.
            Configuration.EnsureStorageLocationSafeForWrite();
            return Path.Combine(V6Config.Get<StorageCenterOptions>().StorageLocation, "Queue");
        }

        public T GetStorageCenterQueueDataFromJson<T>(string jsonData)
        {
            // Deserializes the wrapper type and returns only its Value.
            return SafeJsonConverter.Deserialize<SFStorageCenterQueueData<T>>(jsonData).Value;
        }

        public string SetStorageCenterQueueDataToJson<T>(SFStorageCenterQueueData<T> queueData)
        {
            return SafeJsonConverter.Serialize(queueData, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Used for caching queue GUIDs. Default is 5 minutes
        /// </summary>
        public TimeSpan GetQueueCacheTTL(int? minutes = null)
        {
            // Null gives five minutes; any given value, including zero or a negative number, is
            // used as is.
            if (!minutes.HasValue) {
                return TimeSpan.FromMinutes(5);
            }
            return TimeSpan.FromMinutes(minutes.Value);
        }
    }
}
