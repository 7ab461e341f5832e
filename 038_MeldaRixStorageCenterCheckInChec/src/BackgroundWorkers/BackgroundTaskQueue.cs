/*
 * Passes BackgroundTask items from producers to a consumer through a bounded channel of the given
 * capacity. When the channel is full, QueueBackgroundWorkItemAsync waits for DequeueAsync to free
 * a slot instead of dropping the item, and DequeueAsync waits until an item arrives or its token
 * is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    public class BackgroundTaskQueue : IBackgroundTaskQueue
    {
        private readonly Channel<BackgroundTask> _queue;

        public BackgroundTaskQueue(int capacity)
        {
            // BoundedChannelOptions throws ArgumentOutOfRangeException for a capacity below 1.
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

            // No cancellation token is passed here, so this await can wait indefinitely while the
            // channel stays full.
            await _queue.Writer.WriteAsync(workItem);
        }

        public async ValueTask<BackgroundTask> DequeueAsync(
            CancellationToken cancellationToken)
        {
            return await _queue.Reader.ReadAsync(cancellationToken);
        }
    }
}
