/*
 * Holds one unit of queued work: an async delegate taking a cancellation token, an identifier
 * string, and an optional disposable resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{
    public class BackgroundTask
    {
        public required Func<CancellationToken, Task> WorkItem { get; init; }

        public required string WorkItemId { get; init; }

        public IDisposable OwnedResource { get; init; }
    }
}
