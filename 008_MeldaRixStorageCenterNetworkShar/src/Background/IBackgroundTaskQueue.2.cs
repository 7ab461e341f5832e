/*
 * Queue of background work items: producers enqueue asynchronously, and consumers await the next
 * item with cancellation.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.Background;

public interface IBackgroundTaskQueue
{
    public ValueTask QueueBackgroundWorkItemAsync(BackgroundTask workItem);

    public ValueTask<BackgroundTask> DequeueAsync(CancellationToken cancellationToken);

}
