// Stands in for what Mono's System.Web lacks and ASP.NET 4.5 on IIS has: the PageAsyncTask(Func<Task>) constructor and
// the request's synchronization context, which resumes awaited calls with HttpContext.Current set.
namespace StorageCenter.SCUtils
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.UI;

    public static class PageTask
    {
        /// <summary>
        /// The page async task in the begin/end form both hosts have. The handler runs on the request's thread and
        /// every await resumes there, so HttpContext.Current and Response.End behave as in the page's own thread.
        /// </summary>
        public static PageAsyncTask Create(Func<Task> handler)
        {
            return new PageAsyncTask(
                (sender, e, callback, state) =>
                {
                    var context = new RequestThreadContext();
                    var previous = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(context);
                    // Mono keeps HttpContext.Current out of the flowed execution context, so the awaits resume without
                    // one unless the flow is suppressed and they run in the request thread's own context.
                    var flow = ExecutionContext.SuppressFlow();
                    Task task;
                    try
                    {
                        task = handler();
                        context.RunUntilDone(task);
                    }
                    finally
                    {
                        flow.Undo();
                        SynchronizationContext.SetSynchronizationContext(previous);
                    }
                    var done = new TaskCompletionSource<object>(state);
                    if (task.IsFaulted)
                    {
                        done.SetException(task.Exception.InnerExceptions);
                    }
                    else
                    {
                        done.SetResult(null);
                    }
                    callback?.Invoke(done.Task);
                    return done.Task;
                },
                result => ((Task)result).GetAwaiter().GetResult(),
                null,
                null);
        }

        private sealed class RequestThreadContext : SynchronizationContext
        {
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue =
                new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public void RunUntilDone(Task task)
            {
                task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var item in _queue.GetConsumingEnumerable())
                {
                    item.Key(item.Value);
                }
            }
        }
    }
}
