/*
 * Holds the work queue and bookkeeping shared by the worker threads and the thread that waits on
 * them. Items move from the queue to the active list on dequeue and leave it when marked complete,
 * while two counters track items queued and items processed, and the wait ends when they match.
 * QUEUE_ACCESS_LOCK guards the queue and the active list; WAIT_FOR_COMPLETION_LOCK guards the
 * processed count and carries the exception pulse.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;

public abstract class MultiThreaderBase
{
    protected MultiThreaderBase(MultiThreaderConfig config)
    {
        Config = config;
        _itemsToProcess = new Queue<IThreadQueueItem>();
        _activeThreadItems = new List<IThreadQueueItem>();
    }

    private readonly Queue<IThreadQueueItem> _itemsToProcess;
    private readonly List<IThreadQueueItem> _activeThreadItems;
    /// <summary>
    /// Queued minus processed is the outstanding work; ClearThreadQueue lowers the queued count
    /// instead of raising the processed one.
    /// </summary>
    private int _numberOfItemsQueued = 0;
    private int _numberOfItemsProcessed = 0;

    internal readonly MultiThreaderConfig Config;
    internal int ThreadCount;

    internal Thread[] ExecutedThreads;

    /// <summary>
    /// Not used inside this class; it is public so derived classes can share it, as the uploader's
    /// progress handler does.
    /// </summary>
    public readonly Object COUNTER_LOCK = new Object();
    public readonly Object QUEUE_ACCESS_LOCK = new Object();
    public readonly Object WAIT_FOR_COMPLETION_LOCK = new Object();

    internal IThreadInvoker[] Invokers;

    /// <summary>
    /// Wakes at least every 100 ms, or sooner on a pulse, and rethrows the first exception an
    /// invoker has stored, so a failed item ends the wait with that exception. Invokers must exist,
    /// which means StartInvokerPool has run, whenever work is outstanding.
    /// </summary>
    public virtual void WaitTillAllThreadsComplete()
    {
        lock (WAIT_FOR_COMPLETION_LOCK)
        {
            while (_numberOfItemsProcessed != _numberOfItemsQueued)
            {
                Monitor.Wait(WAIT_FOR_COMPLETION_LOCK, 100);

                foreach (var invoker in Invokers)
                {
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
            // Null tells the invoker loop to end.
            if (_itemsToProcess.Count == 0)
            {
                return null;
            }

            IThreadQueueItem queueItem = _itemsToProcess.Dequeue();
            // The item counts as active from here until ThreadQueueItemComplete.
            _activeThreadItems.Add(queueItem);

            return queueItem;
        }

    }

    public virtual void ClearThreadQueue()
    {
        lock (QUEUE_ACCESS_LOCK)
        {
            _numberOfItemsQueued -= _itemsToProcess.Count; //decrease total number of items queue by the number of dequeued items
            // Items already dequeued stay in the queued count even though they leave the active
            // list.
            _itemsToProcess.Clear();
            _activeThreadItems.Clear();
        }
    }

    public virtual void ThreadQueueItemComplete(IThreadQueueItem item)
    {
        // Locks are taken wait first, then queue; other code that takes both must keep that order.
        lock (WAIT_FOR_COMPLETION_LOCK)
        {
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
            // Lets WaitTillAllThreadsComplete check for exceptions at once instead of at its next
            // 100 ms timeout.
            Monitor.Pulse(WAIT_FOR_COMPLETION_LOCK);
        }
    }

    public virtual List<IThreadQueueItem> GetActiveThreadQueueItems()
    {
        lock (QUEUE_ACCESS_LOCK)
        {
            // Returns the list itself rather than a copy.
            return _activeThreadItems;
        }
    }

    public virtual void CheckForLastException(IThreadInvoker invoker)
    {
        if (invoker.GetLastException() != null)
        {
            // Throws the stored exception object on the calling thread.
            throw invoker.GetLastException();
        }
    }

    public virtual void Shutdown()
    {
        var threadsAlive = true;

        // This runtime cannot abort a thread, so the queued items are dropped and each live thread
        // is awaited as it ends after its current item. Makes up to five passes over the threads.
        // Exceptions from each attempt are ignored.
        ClearThreadQueue();
        for (int attempt = 0; (threadsAlive && attempt < 5); attempt++)
        {
            threadsAlive = false;
            
            // ExecutedThreads is created by StartInvokerPool, which must have run first.
            foreach (var thread in ExecutedThreads)
            {
                try
                {
                    if (thread.IsAlive)
                    {
                        thread.Join();
                        threadsAlive = true; // if any thread is alive, mark the variable true in order to check again.
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
