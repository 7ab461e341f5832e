/*
 * Same loop as the generic invoker, but bound to a non-generic IMultiThreader. Each worker
 * dequeues until null, runs the item, reports completion and disposes the item in finally whether
 * it succeeded or failed.
 */
using FileCopyService.Threading.Model;
using System;

namespace FileCopyService.Threading
{
    public class ThreadInvoker : IThreadInvoker
    {
        private readonly IMultiThreader _multiThreader;
        private Exception _lastException;

        Exception IThreadInvoker.GetLastException()
        {
            return _lastException;
        }

        public ThreadInvoker(IMultiThreader multiThreaderBase)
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
                catch (System.Threading.ThreadAbortException)
                {
                    throw;
                }
                catch (Exception e)
                {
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
