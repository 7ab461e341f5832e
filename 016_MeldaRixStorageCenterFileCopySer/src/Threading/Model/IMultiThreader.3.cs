/*
 * Contracts for a worker pool fed from a shared thread queue. IMultiThreaderBase covers enqueueing
 * and dequeueing, completion and exception reporting, waiting and shutdown. IMultiThreader<T> adds
 * an Execute that turns an SFQItem into a T, while the non-generic form has a parameterless
 * Execute. StartInvokerPool takes the threader itself and an optional pause option.
 */
using MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model
{
    public interface IMultiThreader<T> : IMultiThreaderBase
    {
        T Execute(SFQItem sfq);
        void StartInvokerPool(IMultiThreader<T> multiThreader, ThreadStartPauseOption pauseOption = null);
    }

    public interface IMultiThreader : IMultiThreaderBase
    {
        void Execute();
        void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption pauseOption = null);
    }

    public interface IMultiThreaderBase
    {
        void EnqueueThreadQueueItem(IThreadQueueItem threadQueueItem);
        int GetThreadQueueCount();
        IThreadQueueItem DequeueThreadQueueItem();
        void ClearThreadQueue();
        void ThreadQueueItemComplete(IThreadQueueItem item);
        void ThreadQueueItemException();
        List<IThreadQueueItem> GetActiveThreadQueueItems();
        void WaitTillAllThreadsComplete();
        void CheckForLastException(IThreadInvoker invoker);
        void Shutdown();
    }
}
