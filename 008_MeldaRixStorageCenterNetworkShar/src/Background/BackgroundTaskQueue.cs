using System.Threading.Channels;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{
    /// <summary>
    /// Bounded channel queue: producers wait when it is full, and after Complete no new items are
    /// accepted while queued ones can still be read.
    /// </summary>
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<BackgroundTask> _queue;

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

        /// <summary>
        /// Queues a background task to be processed by the hosted service.
        /// </summary>
        /// <param name="workItem">The background task to queue.</param>
        /// <returns>A value task that represents the operation.</returns>
        public async ValueTask QueueBackgroundWorkItemAsync(BackgroundTask workItem)
        {
            // Rejecting null here is why readers can use a dequeued item without a null check.
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            // When the channel is full this waits for a free slot with no cancellation. Once
            // Complete has been called it throws ChannelClosedException.
            await _queue.Writer.WriteAsync(workItem);
        }

        /// <summary>
        /// Dequeues a background task for processing.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token to signal if the operation should be canceled.</param>
        /// <returns>A value task that represents the operation.</returns>
        /// <remarks>The task will block until the background task is ready.</remarks>
        public async ValueTask<BackgroundTask> DequeueAsync(CancellationToken cancellationToken)
        {
            // Throws OperationCanceledException when the token fires, and ChannelClosedException
            // once the queue is completed and empty.
            return await _queue.Reader.ReadAsync(cancellationToken);
        }

        /// <summary>
        /// Indicte that no new tasks will be queued. The reader will complete when all 
        /// items are read. 
        /// </summary>
        public void Complete()
        {
            // TryComplete does not throw on a second call. Items already queued stay readable.
            _queue.Writer.TryComplete();
        }

        /// <summary>
        /// Drain any messages in the queue, used only in the event of a background
        /// processor shutdown.
        /// </summary>
        /// <param name="workItem">The dequeued background task, if any.</param>
        /// <returns>True if an item was dequeued.</returns>
        public bool TryDequeue(out BackgroundTask? workItem)
        {
            // Returns false at once when nothing is queued instead of waiting.
            return _queue.Reader.TryRead(out workItem);
        }
    }
}
