/*
 * Queue shared between FileProcessor, which enqueues cleanup tasks, and QueuedHostedService, which
 * dequeues them.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    public interface IBackgroundTaskQueue
    {
        ValueTask QueueBackgroundWorkItemAsync(BackgroundTask workItem);
        ValueTask<BackgroundTask> DequeueAsync(CancellationToken cancellationToken);
    }
}
