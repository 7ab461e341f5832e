/*
 * Contract for the encryption service's work queue: fetch items in batches, lock, update, insert
 * or delete single SFQItem entries, and create named queues.
 */
using System.Collections.Generic;
using EncryptionService.Models;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace EncryptionService
{
    public interface IQueueManager
    {
        List<QueueItem> GetQueueItems(int batchSize);

        bool LockQueueItem(SFQItem item);

        void DeleteQueueItem(SFQItem item);

        bool InsertQueueItem(SFQItem item);

        bool UpdateQueueItem(SFQItem item);

        bool CreateQueue(string queueName);
    }
}
