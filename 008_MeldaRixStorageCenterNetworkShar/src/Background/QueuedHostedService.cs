using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{

    /// <summary>
    /// Background service to process outstanding background work items.
    /// </summary>
    public class QueuedHostedService : BackgroundService
    {
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly ILogger<QueuedHostedService> _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="taskQueue">Background task queue instance.</param>
        /// <param name="logger">Logger instance.</param>
        public QueuedHostedService(IBackgroundTaskQueue taskQueue, ILogger<QueuedHostedService> logger)
        {
            _taskQueue = taskQueue;
            _logger = logger;
        }

        /// <summary>
        /// Implementing the ExecuteAsync method for the BackgroundService base class. 
        /// This method is responsible for hosting and processing tasks from the BackgroundTaskQueue.
        /// </summary>
        /// <param name="stoppingToken">(Optional) Optional cancellation token to request that operation be cancelled.</param>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Queued Hosted Service is running.");

            await BackgroundProcessing(stoppingToken);
        }

        /// <summary>
        /// Runs items one at a time. A failing item is logged and the loop moves on, so one bad
        /// item never stops processing.
        /// </summary>
        private async Task BackgroundProcessing(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    // On shutdown this throws OperationCanceledException, which skips straight to
                    // the outer finally.
                    var workItem = await _taskQueue.DequeueAsync(stoppingToken);

                    try
                    {
                        // Items get the shutdown token so long work can stop when the host stops.
                        await workItem.WorkItem.Invoke(stoppingToken);

                        _logger.LogInformation(
                            $"Processed background task '{workItem.WorkItemId}'.");
                    }
                    catch (Exception ex)
                    {
                        // This also catches cancellation thrown by the item itself. The loop
                        // condition then sees the token and exits.
                        _logger.LogError(
                            ex,
                            $"Error occurred executing {workItem.WorkItemId}.");
                    }
                    finally
                    {
                        // Dispose of the resource we own
                        workItem.OwnedResource?.Dispose();
                    }
                }
            }
            finally
            { 
                // Indicates that no new messages will be added to the queue - it will "complete". 
                _taskQueue.Complete();

                // Drain messages from queue without running them, disposing of the
                // resources they own.
                while (_taskQueue.TryDequeue(out var workItem) && workItem != null)
                {
                    // Complete was called first, so nothing new can arrive while draining.
                    // Leftover items never run; only the resources they own are disposed.
                    workItem.OwnedResource?.Dispose();
                }
            }
        }

        /// <summary>
        /// Override of the StopAsync method to allow for cleanup logic during service shutdown.
        /// </summary>
        /// <param name="stoppingToken">(Optional) Optional cancellation token to request that operation be cancelled.</param>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Queued Hosted Service is stopping.");

            // The base call cancels the stopping token and waits for ExecuteAsync, or until this
            // token fires.
            await base.StopAsync(stoppingToken);
        }
    }
}
