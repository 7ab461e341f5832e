/*
 * Runs one worker thread's loop, in a non-generic and a generic form with identical bodies:
 * dequeue an item, execute it, report it complete, and repeat until the queue returns null. A
 * failing item stores its exception, pulses the waiting thread and ends this worker's loop,
 * leaving the remaining items to other workers. Every dequeued item is disposed, whether it
 * succeeded or failed.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;

public class ThreadInvoker : IThreadInvoker
{
    private readonly IMultiThreader _multiThreader;
    private Exception _lastException;

    public ThreadInvoker(IMultiThreader multiThreaderBase)
    {
        _multiThreader = multiThreaderBase;
    }

    Exception IThreadInvoker.GetLastException()
    {
        return _lastException;
    }

    void IThreadInvoker.Execute()
    {
        IThreadQueueItem threadQueueItem;
        while ((threadQueueItem = _multiThreader.DequeueThreadQueueItem()) != null) //THREAD WORK IS DONE HERE
        {
            // Cleared for each item, so GetLastException reports only the exception from the item
            // that stopped the loop.
            _lastException = null;

            try
            {
                threadQueueItem.Execute();

                // Reached only when Execute returns normally; a failed item is never counted as
                // processed, so the waiter stops on the stored exception instead.
                _multiThreader.ThreadQueueItemComplete(threadQueueItem);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown as is, without storing it or pulsing the waiter.
                throw;
            }
            catch (Exception ex)
            {
                _lastException = ex;
                _multiThreader.ThreadQueueItemException();

                // Ends this thread after its first failure.
                break;
            }
            finally
            {
                threadQueueItem.Dispose();
            }
        }
    }
}

public class ThreadInvoker<T> : IThreadInvoker
{
    private readonly IMultiThreader<T> _multiThreader;
    private Exception _lastException;

    public ThreadInvoker(IMultiThreader<T> multiThreaderBase)
    {
        _multiThreader = multiThreaderBase;
    }

    Exception IThreadInvoker.GetLastException()
    {
        return _lastException;
    }

    void IThreadInvoker.Execute()
    {
        IThreadQueueItem threadQueueItem;
        while ((threadQueueItem = _multiThreader.DequeueThreadQueueItem()) != null) //THREAD WORK IS DONE HERE
        {
            _lastException = null;

            try
            {
                threadQueueItem.Execute();

                // Same rules as the non-generic loop: counted only when Execute returns normally.
                _multiThreader.ThreadQueueItemComplete(threadQueueItem);
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _lastException = ex;
                _multiThreader.ThreadQueueItemException();

                break;
            }
            finally
            {
                threadQueueItem.Dispose();
            }
        }
    }
}
