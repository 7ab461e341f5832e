/*
 * Shared contract for a pool that queues work items and tracks the active ones and their
 * completion or failure. It also waits for all threads, checks each invoker's last exception and
 * shuts down.
 */
using System;
using System.Collections.Generic;

namespace FileCopyService.Threading.Model
{
    public interface IMultiThreaderBase
    {   
        void EnqueueThreadQueueItem( IThreadQueueItem threadQueueItem );

        int GetThreadQueueCount();

        IThreadQueueItem DequeueThreadQueueItem();

        void ClearThreadQueue();

        void ThreadQueueItemComplete( IThreadQueueItem item );
        
        void ThreadQueueItemException();

        List<IThreadQueueItem> GetActiveThreadQueueItems();

        void WaitTillAllThreadsComplete();

        void CheckForLastException( IThreadInvoker invoker );

        #region IDisposable Members

        void Shutdown();

        #endregion
    }
}
