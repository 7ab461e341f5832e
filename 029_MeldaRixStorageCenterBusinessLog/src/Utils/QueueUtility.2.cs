/*
 * Locates the local queue under StorageLocation/Queue, deletes queue folders, and converts queue
 * payloads to and from JSON wrapped in SFStorageCenterQueueData. Each path call reads the
 * configured storage location again.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;
using System;
using System.Collections.Generic;
using IO = System.IO;
using Newtonsoft.Json;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.BusinessLogic.File;
using MeldaRix.StorageCenter.BusinessLogic.Models.Health;
using MeldaRix.StorageCenter.Common.Authentication;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils
{
    /// <inheritdoc />
    public class QueueUtility : IQueueUtility
    {
        /// <inheritdoc />
        public void DeleteQueueDirectoryIfExists(string queuePath, bool recursive = false)
        {
            // Without recursive, Directory.Delete throws IOException on a folder that is not
            // empty; a missing folder is ignored.
            if (IO.Directory.Exists(queuePath))
                IO.Directory.Delete(queuePath, recursive);
        }

        /// <inheritdoc />
        public string GetPathToListOfQueuesFile()
        {
            return IO.Path.Combine(GetPathToLocalQueue(), "listOfQueues");
        }

        /// <inheritdoc />
        public string GetPathToLocalQueue()
        {
            return IO.Path.Combine(V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation, "Queue");
        }

        /// <inheritdoc />
        public TimeSpan GetQueueCacheTTL(int? minutes = null)
        {
            // A null argument gives the 5-minute default, and any other value, including 0 or a
            // negative number, is used as given, so 10 gives 10 minutes.
            if (minutes == null)
            {
                // Default cache TTL is 5 minutes.
                return TimeSpan.FromMinutes(5);
            }

            return TimeSpan.FromMinutes(minutes.Value);
        }

        /// <inheritdoc />
        public T GetStorageCenterQueueDataFromJson<T>(string jsonData)
        {
            // Only the wrapper's Value is returned, so this reverses
            // SetStorageCenterQueueDataToJson for the same T.
            var data = SafeJsonConverter.Deserialize<SFStorageCenterQueueData<T>>(jsonData);
            return data.Value;
        }

        /// <inheritdoc />
        public string SetStorageCenterQueueDataToJson<T>(SFStorageCenterQueueData<T> queueData)
        {
            var json = SafeJsonConverter.Serialize(queueData, Formatting.Indented);

            return json;
        }
    }
}
