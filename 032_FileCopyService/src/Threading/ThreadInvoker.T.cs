/*
 * Worker loop for one thread of a generic pool. It takes items from the owner's queue until none
 * remain, runs each one, reports completion and disposes it. On the first failure it stores the
 * exception, reports it and stops this thread, leaving the remaining items to other workers. The
 * waiting thread then rethrows the stored exception.
 */
using FileCopyService.Threading.Model;
using MeldaRix.Libraries.StorageCenter;
using System;
using System.Threading;

namespace FileCopyService.Threading
{
    public class ThreadInvoker<T> : IThreadInvoker
    {
        private readonly IMultiThreader<T> _multiThreader;
        private Exception _lastException;

        Exception IThreadInvoker.GetLastException()
        {
            return _lastException;
        }

        public ThreadInvoker(IMultiThreader<T> multiThreaderBase)
        {
            _multiThreader = multiThreaderBase;
        }

        void IThreadInvoker.Execute()
        {
            IThreadQueueItem queueItem;
            while ((queueItem = _multiThreader.DequeueThreadQueueItem()) != null)
            {
                _lastException = null;
                try
                {
                    queueItem.Execute();
                    _multiThreader.ThreadQueueItemComplete(queueItem);
                }
                catch (ThreadAbortException)
                {
                    // Aborts from Shutdown are rethrown so the thread ends; the finally block
                    // still disposes the item.
                    throw;
                }
                catch (Exception e)
                {
                    // The exception is kept for WaitTillAllThreadsComplete to rethrow; the pulse
                    // wakes that waiter early, and returning stops this worker.
                    _lastException = e;
                    _multiThreader.ThreadQueueItemException();
                    return;
                }
                finally
                {
                    queueItem.Dispose();
                }
            }
        }
    }
}
