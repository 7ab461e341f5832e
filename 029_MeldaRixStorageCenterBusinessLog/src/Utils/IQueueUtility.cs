/*
 * Contract for the local queue store: deleting the queue directory, paths to the queue list file
 * and the local queue, a cache TTL with optional minutes, and JSON conversion for
 * SFStorageCenterQueueData.
 */
using System;
using MeldaRix.StorageCenter.BusinessLogic.Models.QueueModels;

namespace MeldaRix.StorageCenter.BusinessLogic.Utils;

public interface IQueueUtility
{
    void DeleteQueueDirectoryIfExists(string queuePath, bool recursive = false);
    string GetPathToListOfQueuesFile();
    string GetPathToLocalQueue();
    TimeSpan GetQueueCacheTTL(int? minutes = null);
    T GetStorageCenterQueueDataFromJson<T>(string jsonData);
    string SetStorageCenterQueueDataToJson<T>(SFStorageCenterQueueData<T> queueData);
}
