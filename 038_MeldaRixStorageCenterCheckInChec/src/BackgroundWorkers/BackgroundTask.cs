/*
 * Pairs a cancellable asynchronous work delegate with a string id, both required when the object
 * is initialized.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    public class BackgroundTask
    {
        public required Func<CancellationToken, Task> WorkItem { get; init; }
        public required string WorkItemId { get; init; }
    }
}
