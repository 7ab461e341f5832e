/*
 * Holds a worker pool's shared queue, active-item list and counters. Workers dequeue under
 * QUEUE_ACCESS_LOCK, which also moves each item into the active list. Completion removes the item
 * and increments the processed count under WAIT_FOR_COMPLETION_LOCK. The waiting thread loops
 * until processed equals queued, checking each invoker's stored exception every 100 ms. Shutdown
 * drops pending items and joins live threads.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System.Collections.Generic;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading
{
    public abstract class MultiThreaderBase
    {
        internal readonly MultiThreaderConfig Config;

        /// <summary>
        /// Set by StartInvokerPool; it can be smaller than Config.NumberOfThreads.
        /// </summary>
        internal int ThreadCount;

        /// <summary>
        /// Both arrays are null until StartInvokerPool runs.
        /// </summary>
        internal Thread[] ExecutedThreads;

        internal IThreadInvoker[] Invokers;

        private readonly Queue<IThreadQueueItem> _itemsToProcess;

        private readonly List<IThreadQueueItem> _activeThreadItems;

        /// <summary>
        /// The work is done when this equals _numberOfItemsProcessed.
        /// </summary>
        private int _numberOfItemsQueued;

        private int _numberOfItemsProcessed;

        /// <summary>
        /// Not used here; ThreadedFileUploader locks it around its progress total.
        /// </summary>
        public readonly object COUNTER_LOCK = new object();

        public readonly object QUEUE_ACCESS_LOCK = new object();

        public readonly object WAIT_FOR_COMPLETION_LOCK = new object();

        protected MultiThreaderBase(MultiThreaderConfig config)
        {
            Config = config;
            _itemsToProcess = new Queue<IThreadQueueItem>();
            _activeThreadItems = new List<IThreadQueueItem>();
        }

        /// <summary>
        /// The 100 ms timeout means stored exceptions are seen even without a pulse;
        /// ThreadQueueItemException wakes the waiter early.
        /// </summary>
        public virtual void WaitTillAllThreadsComplete()
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                while (_numberOfItemsProcessed != _numberOfItemsQueued)
                {
                    Monitor.Wait(WAIT_FOR_COMPLETION_LOCK, 100);
                    IThreadInvoker[] invokers = Invokers;
                    foreach (IThreadInvoker invoker in invokers)
                    {
                        // Throws the first stored exception found, which leaves the lock and ends
                        // the wait.
                        CheckForLastException(invoker);
                    }
                }
            }
        }

        public virtual void EnqueueThreadQueueItem(IThreadQueueItem threadQueueItem)
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                _itemsToProcess.Enqueue(threadQueueItem);
                _numberOfItemsQueued++;
                Monitor.PulseAll(QUEUE_ACCESS_LOCK);
            }
        }

        public virtual int GetThreadQueueCount()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                return _itemsToProcess.Count;
            }
        }

        public virtual IThreadQueueItem DequeueThreadQueueItem()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                // null tells each invoker loop to stop.
                if (_itemsToProcess.Count == 0)
                {
                    return null;
                }
                IThreadQueueItem threadQueueItem = _itemsToProcess.Dequeue();
                // The item stays active until ThreadQueueItemComplete removes it.
                _activeThreadItems.Add(threadQueueItem);
                return threadQueueItem;
            }
        }

        public virtual void ClearThreadQueue()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                // Subtracts only items not yet started. Example: 5 queued, 1 processed, 2 active,
                // 2 pending leaves 3 queued, which the two active items can still reach.
                _numberOfItemsQueued -= _itemsToProcess.Count;
                _itemsToProcess.Clear();
                _activeThreadItems.Clear();
            }
        }

        public virtual void ThreadQueueItemComplete(IThreadQueueItem item)
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                // Locks are always taken WAIT then QUEUE; reversing this order elsewhere could
                // deadlock.
                lock (QUEUE_ACCESS_LOCK)
                {
                    _activeThreadItems.Remove(item);
                }
                _numberOfItemsProcessed++;
            }
        }

        public virtual void ThreadQueueItemException()
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                // Wakes WaitTillAllThreadsComplete so it checks for the stored exception right
                // away.
                Monitor.Pulse(WAIT_FOR_COMPLETION_LOCK);
            }
        }

        public virtual List<IThreadQueueItem> GetActiveThreadQueueItems()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                // Returns the list object itself, not a copy.
                return _activeThreadItems;
            }
        }

        public virtual void CheckForLastException(IThreadInvoker invoker)
        {
            if (invoker.GetLastException() != null)
            {
                throw invoker.GetLastException();
            }
        }

        /// <summary>
        /// Tries up to five passes, repeating while any thread was still alive on the last pass;
        /// per-thread errors are swallowed so one thread cannot stop the rest. This runtime cannot
        /// abort a thread, so the queued items are dropped and each live thread is awaited as it
        /// ends after its current item.
        /// </summary>
        public virtual void Shutdown()
        {
            // Set to true so the first pass always runs.
            bool arg = true;
            ClearThreadQueue();
            for (int i = 0; arg && i < 5; i++)
            {
                arg = false;
                Thread[] executedThreads = ExecutedThreads;
                foreach (Thread thread in executedThreads)
                {
                    try
                    {
                        if (thread.IsAlive)
                        {
                            // Join has no timeout; it returns only when the thread finishes its
                            // current item.
                            thread.Join();
                            arg = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
