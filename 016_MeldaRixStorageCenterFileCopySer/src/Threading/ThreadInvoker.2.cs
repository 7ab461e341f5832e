/*
 * Worker loops that run on pool threads: each takes items from the shared queue until it returns
 * null, runs them, and reports success or failure back. A failed item stores its exception, pulses
 * the waiter and ends that worker, while the other workers keep going. Each item is disposed in
 * finally. The two classes are identical except for the interface they drive.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading
{
    public class ThreadInvoker : IThreadInvoker
    {
        private readonly IMultiThreader _multiThreader;

        private Exception? _lastException;

        Exception? IThreadInvoker.GetLastException()
        {
            return _lastException;
        }

        public ThreadInvoker(IMultiThreader multiThreaderBase)
        {
            _multiThreader = multiThreaderBase;
        }

        void IThreadInvoker.Execute()
        {
            IThreadQueueItem item;
            while ((item = _multiThreader.DequeueThreadQueueItem()) != null)
            {
                // Cleared before each item, so a stored exception always belongs to the item that
                // failed.
                _lastException = null;
                try
                {
                    item.Execute();
                    // Completion is counted only when Execute returns normally. The continue still
                    // runs the finally block.
                    _multiThreader.ThreadQueueItemComplete(item);
                    continue;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _lastException = ex;
                    _multiThreader.ThreadQueueItemException();
                    // A failed item is never counted as processed, so the waiter stops through the
                    // stored exception instead.
                    break;
                }
                finally
                {
                    // Runs after success and after failure alike.
                    item.Dispose();
                }
            }
        }
    }
    public class ThreadInvoker<T> : IThreadInvoker
    {
        private readonly IMultiThreader<T> _multiThreader;

        private Exception? _lastException;

        Exception? IThreadInvoker.GetLastException()
        {
            return _lastException;
        }

        public ThreadInvoker(IMultiThreader<T> multiThreaderBase)
        {
            _multiThreader = multiThreaderBase;
        }

        void IThreadInvoker.Execute()
        {
            IThreadQueueItem item;
            while ((item = _multiThreader.DequeueThreadQueueItem()) != null)
            {
                // Reset per item, as in the non-generic invoker.
                _lastException = null;
                try
                {
                    item.Execute();
                    // Counted as processed only on a normal return.
                    _multiThreader.ThreadQueueItemComplete(item);
                    continue;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _lastException = ex;
                    _multiThreader.ThreadQueueItemException();
                    // Ends this worker; WaitTillAllThreadsComplete finds the stored exception and
                    // rethrows it.
                    break;
                }
                finally
                {
                    item.Dispose();
                }
            }
        }
    }
}
