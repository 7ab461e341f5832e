/*
 * Pairs a cancellable async delegate with an identifier, so a queued item can be run and logged.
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
    }
}
