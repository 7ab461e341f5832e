/*
 * Two base classes, one non-generic and one generic, that start a pool of worker threads over the
 * queue held in MultiThreaderBase. Each pool gets the configured number of threads, capped at the
 * number of items queued at that moment. Each thread runs an invoker that pulls items until the
 * queue is empty. Because the thread count comes from the queue size at start, items should be
 * enqueued before StartInvokerPool is called, and then WaitTillAllThreadsComplete is used to block
 * until the work is done.
 */
using FileCopyService.Threading.Model;
using MeldaRix.Libraries.StorageCenter;
using System.Threading;

namespace FileCopyService.Threading
{
    public abstract class MultiThreader: MultiThreaderBase
    {
        protected MultiThreader(MultiThreaderConfig config) : base(config)
        {
        }

        public virtual void StartInvokerPool(IMultiThreader multiThreader, ThreadStartPauseOption pauseOption = null)
        {
            ThreadCount = Config.NumberOfThreads;

            // Example: 4 configured threads with 3 queued items gives 3 threads; with no items
            // queued, no threads start and both arrays are empty.
            if (GetThreadQueueCount() < ThreadCount)
            {
                ThreadCount = GetThreadQueueCount();
            }

            ExecutedThreads = new Thread[ThreadCount];
            Invokers = new IThreadInvoker[ThreadCount];
            for (int i = 0; i < ThreadCount; i++)
            {
                Invokers[i] = new ThreadInvoker(multiThreader);
                // Each invoker runs on its own named thread; the arrays keep threads and invokers
                // for Shutdown and for exception checks while waiting.
                Thread t = new Thread(Invokers[i].Execute)
                {
                    Name = string.Format("Thread {0}", i)
                };
                ExecutedThreads[i] = t;
                if (pauseOption != null)
                {
                    // No pause comes before the first thread, and the sleep blocks the calling
                    // thread. With PauseInMS 500 and 4 threads, the caller waits about 1.5 s
                    // before returning.
                    if (i != 0 && pauseOption.PauseInMS > 0)
                    {
                        Thread.Sleep(pauseOption.PauseInMS);
                    }
                }
                t.Start();
            }
        }
    }

    public abstract class MultiThreader<T> : MultiThreaderBase
    {
        protected MultiThreader(MultiThreaderConfig config) : base(config)
        {
        }

        /// <summary>
        /// Same steps as the non-generic version, but builds ThreadInvoker&lt;T&gt; over an
        /// IMultiThreader&lt;T&gt;.
        /// </summary>
        public virtual void StartInvokerPool(IMultiThreader<T> multiThreader, ThreadStartPauseOption pauseOption = null)
        {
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
                Thread t = new Thread(Invokers[i].Execute)
                {
                    Name = string.Format("Thread {0}", i)
                };
                ExecutedThreads[i] = t;
                if (pauseOption != null)
                {
                    if (i != 0 && pauseOption.PauseInMS > 0)
                    {
                        Thread.Sleep(pauseOption.PauseInMS);
                    }
                }
                t.Start();
            }
        }
    }
}
