using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<BackgroundTask> _queue;

        /// <summary>
        /// capacity must be positive, or BoundedChannelOptions throws.
        /// </summary>
        public BackgroundTaskQueue(int capacity)
        {
            // Capacity should be set based on the expected application load and
            // number of concurrent threads accessing the queue.            
            // BoundedChannelFullMode.Wait will cause calls to WriteAsync() to return a task,
            // which completes only when space became available. This leads to backpressure,
            // in case too many publishers/calls start accumulating.
            var options = new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.Wait
            };
            _queue = Channel.CreateBounded<BackgroundTask>(options);
        }

        public async ValueTask QueueBackgroundWorkItemAsync(BackgroundTask workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            // This waits while the channel is full and is never cancelled. The caller can be held
            // for as long as the consumer is busy.
            await _queue.Writer.WriteAsync(workItem);
        }

        public async ValueTask<BackgroundTask> DequeueAsync(CancellationToken cancellationToken)
        {
            // This throws OperationCanceledException when the token is cancelled while the reader
            // is waiting.
            var workItem = await _queue.Reader.ReadAsync(cancellationToken);

            return workItem;
        }
    }
}
