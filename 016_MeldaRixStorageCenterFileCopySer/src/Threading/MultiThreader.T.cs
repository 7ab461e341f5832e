/*
 * Generic form of the pool starter, pairing each thread with a ThreadInvoker<T> that takes items
 * from the shared queue until none remain.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading
{
    public abstract class MultiThreader<T> : MultiThreaderBase
    {
        protected MultiThreader(MultiThreaderConfig config)
            : base(config)
        {
        }

        public virtual void StartInvokerPool(IMultiThreader<T> multiThreader, ThreadStartPauseOption? pauseOption = null)
        {
            // Threads = min(configured, queued). With 10 configured and 2 items, 2 threads start.
            ThreadCount = Config.NumberOfThreads;
            if (GetThreadQueueCount() < ThreadCount)
            {
                ThreadCount = GetThreadQueueCount();
            }
            ExecutedThreads = new Thread[ThreadCount];
            Invokers = new IThreadInvoker[ThreadCount];
            for (int i = 0; i < ThreadCount; i++)
            {
                Invokers[i] = new ThreadInvoker<T>(multiThreader);
                Thread thread = new Thread(Invokers[i].Execute);
                ExecutedThreads[i] = thread;
                thread.Name = $"Thread {i}";
                // No pause before thread 0; each later thread waits PauseInMS.
                if (pauseOption != null && i != 0 && pauseOption.PauseInMS > 0)
                {
                    Thread.Sleep(pauseOption.PauseInMS);
                }
                thread.Start();
            }
        }
    }
}
