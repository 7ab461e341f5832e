/*
 * Contract for queued background work: producers enqueue, a consumer dequeues with cancellation,
 * and Complete plus TryDequeue drain leftovers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{
    public interface IBackgroundTaskQueue
    {
        ValueTask QueueBackgroundWorkItemAsync(BackgroundTask workItem);

        ValueTask<BackgroundTask?> DequeueAsync(CancellationToken cancellationToken);

        void Complete();

        bool TryDequeue(out BackgroundTask? workItem);
    }
}
