/*
 * Starts worker threads for the non-generic multithreader. Each thread runs one ThreadInvoker that
 * drains the shared queue until it is empty.
 */
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using System.Threading;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading
{
    public abstract class MultiThreader : MultiThreaderBase
    {
        protected MultiThreader(MultiThreaderConfig config)
            : base(config)
        {
        }

        public virtual void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption? pauseOption = null)
        {
            // The pool size is the smaller of the configured count and the queued items. With 4
            // configured and 3 queued, 3 threads start; with 0 queued, none start.
            ThreadCount = Config.NumberOfThreads;
            if (GetThreadQueueCount() < ThreadCount)
            {
                ThreadCount = GetThreadQueueCount();
            }
            ExecutedThreads = new Thread[ThreadCount];
            Invokers = new IThreadInvoker[ThreadCount];
            for (int i = 0; i < ThreadCount; i++)
            {
                Invokers[i] = new ThreadInvoker(multiThreader);
                Thread thread = new Thread(Invokers[i].Execute);
                ExecutedThreads[i] = thread;
                thread.Name = $"Thread {i}";
                // Sleeps before every thread except the first, so start-up is spread out.
                if (pauseOption != null && i != 0 && pauseOption.PauseInMS > 0)
                {
                    Thread.Sleep(pauseOption.PauseInMS);
                }
                thread.Start();
            }
        }
    }
}
