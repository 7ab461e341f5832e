/*
 * Starts the worker threads that drain a MultiThreaderBase queue, in a non-generic form and a
 * generic form that differ only in the interface the invokers call back on. StartInvokerPool takes
 * the thread count from the config, caps it at the number of items queued at that moment, and
 * starts one named thread per slot, each running a ThreadInvoker loop. Items must be queued before
 * the call, since later items reach only threads that are still looping.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;

public abstract class MultiThreader : MultiThreaderBase
{
    protected MultiThreader(MultiThreaderConfig config)
        : base(config)
    {
    }

    public virtual void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption pauseOption = null)
    {
        ThreadCount = Config.NumberOfThreads;

        // Example: a config of 4 with 3 queued items starts 3 threads; an empty queue starts none.
        if (GetThreadQueueCount() < ThreadCount)
        {
            ThreadCount = GetThreadQueueCount();
        }

        ExecutedThreads = new Thread[ThreadCount];
        Invokers = new IThreadInvoker[ThreadCount];

        for (int i = 0; i < ThreadCount; i++)
        {
            Invokers[i] = new ThreadInvoker(multiThreader);

            var executedThread = new Thread(Invokers[i].Execute)
            {
                Name = $"Thread {i}"
            };
            ExecutedThreads[i] = executedThread;
                
            // The pause goes between starts, so the first thread starts at once and n threads take
            // n − 1 pauses.
            if (pauseOption != null && i != 0 && pauseOption.PauseInMS > 0)
            {
                Thread.Sleep(pauseOption.PauseInMS);
            }

            executedThread.Start();
        }
    }
}

public abstract class MultiThreader<T> : MultiThreaderBase
{
    protected MultiThreader(MultiThreaderConfig config)
        : base(config)
    {
    }

    public virtual void StartInvokerPool(IMultiThreader<T> multiThreader, ThreadStartPauseOption pauseOption = null)
    {
        ThreadCount = Config.NumberOfThreads;

        // Same sizing rule as the non-generic pool.
        if (GetThreadQueueCount() < ThreadCount)
        {
            ThreadCount = GetThreadQueueCount();
        }

        ExecutedThreads = new Thread[ThreadCount];
        Invokers = new IThreadInvoker[ThreadCount];

        for (int i = 0; i < ThreadCount; i++)
        {
            Invokers[i] = new ThreadInvoker<T>(multiThreader);

            var executedThread = new Thread(Invokers[i].Execute)
            {
                Name = $"Thread {i}"
            };
            ExecutedThreads[i] = executedThread;

            if (pauseOption != null && i != 0 && pauseOption.PauseInMS > 0)
            {
                Thread.Sleep(pauseOption.PauseInMS);
            }

            executedThread.Start();
        }
    }
}
