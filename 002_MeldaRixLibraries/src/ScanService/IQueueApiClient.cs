/*
 * Declares reading a queue and its items, fetching or deleting one item by id, and locking an item
 * with a success flag.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.Libraries.ScanService
{
    public interface IQueueApiClient
    {
        Queue GetQueue();
        IEnumerable<QueueItem> GetQueueItems();
        void DeleteQueueItem( string itemid );
        QueueItem GetQueueItem( string itemid );
        bool LockQueueItem( QueueItem qitem );
    }
}
