/*
 * Holds the shared work queue, the list of items in progress and the counters that show when all
 * queued work is done. Worker threads dequeue items, which moves them into the active list. They
 * report back through ThreadQueueItemComplete or ThreadQueueItemException. The caller blocks in
 * WaitTillAllThreadsComplete until the processed count equals the queued count, and any stored
 * invoker exception is rethrown there. QUEUE_ACCESS_LOCK guards the queue and active list, and
 * WAIT_FOR_COMPLETION_LOCK guards the processed count.
 */
using FileCopyService.Threading.Model;
using System.Collections.Generic;
using System.Threading;

namespace FileCopyService.Threading
{
    public abstract class MultiThreaderBase
    {
        private readonly System.Collections.Generic.Queue<IThreadQueueItem> _itemsToProcess;
        private readonly System.Collections.Generic.List<IThreadQueueItem> _activeThreadItems;
        private int _numberOfItemsQueued;
        /// <summary>
        /// Only successful completions are counted, so a failed item keeps processed below queued
        /// until its stored exception ends the wait.
        /// </summary>
        private int _numberOfItemsProcessed;

        /// <summary>
        /// Not used in this class; ThreadedFileUploader takes it to serialize its progress total
        /// across threads.
        /// </summary>
        public readonly object COUNTER_LOCK = new object();
        public readonly object QUEUE_ACCESS_LOCK = new object();
        public readonly object WAIT_FOR_COMPLETION_LOCK = new object();
        internal readonly MultiThreaderConfig Config;
        internal int ThreadCount;
        internal Thread[] ExecutedThreads;
        internal IThreadInvoker[] Invokers;

        protected MultiThreaderBase(MultiThreaderConfig config)
        {
            Config = config;
            _itemsToProcess = new Queue<IThreadQueueItem>();
            _activeThreadItems = new List<IThreadQueueItem>();
        }

        public virtual void WaitTillAllThreadsComplete()
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                // Polls every 100 ms because completions do not pulse; ThreadQueueItemException
                // pulses to wake it sooner. Invokers is read here, so StartInvokerPool has to run
                // before waiting whenever items are queued.
                while (_numberOfItemsProcessed != _numberOfItemsQueued)
                {
                    Monitor.Wait(WAIT_FOR_COMPLETION_LOCK, 100);
                    foreach (var invoker in Invokers)
                    {
                        // An exception stored by any invoker is rethrown on the waiting thread,
                        // which ends the wait.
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
                // Returning null on an empty queue is what ends each invoker's loop; a dequeued
                // item stays in the active list until it completes.
                if (_itemsToProcess.Count == 0)
                {
                    return null;
                }

                IThreadQueueItem item = _itemsToProcess.Dequeue();
                _activeThreadItems.Add(item);

                return item;
            }
        }

        public virtual void ClearThreadQueue()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                // Subtracts only items not yet started, so items already running still count as
                // queued and must complete before the wait can end.
                _numberOfItemsQueued -= _itemsToProcess.Count;
                _itemsToProcess.Clear();
                _activeThreadItems.Clear();
            }
        }

        public virtual void ThreadQueueItemComplete(IThreadQueueItem item)
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                // The active list is changed only under QUEUE_ACCESS_LOCK.
                lock (QUEUE_ACCESS_LOCK)
                {
                    _activeThreadItems.Remove(item);
                }
                // Counted under WAIT_FOR_COMPLETION_LOCK so the waiting loop reads a consistent
                // value on each check.
                _numberOfItemsProcessed++;
            }
        }

        public virtual void ThreadQueueItemException()
        {
            lock (WAIT_FOR_COMPLETION_LOCK)
            {
                Monitor.Pulse(WAIT_FOR_COMPLETION_LOCK);
            }
        }

        public virtual List<IThreadQueueItem> GetActiveThreadQueueItems()
        {
            lock (QUEUE_ACCESS_LOCK)
            {
                // FilePartUploader walks this list to see whether any part with a lower index is
                // still active before sending its last chunk.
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

        public virtual void Shutdown()
        {
            bool shutdown = true;
            // Makes up to 5 passes. Each pass aborts every live thread, and another pass runs only
            // if some thread was still alive; exceptions from Abort are ignored.
            for (int i = 0; (shutdown && i < 5); i++)
            {
                shutdown = false;
                foreach (var thread in ExecutedThreads)
                {
                    try
                    {
                        if (thread.IsAlive)
                        {
                            thread.Abort();
                            shutdown = true;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
        }
    }
}
