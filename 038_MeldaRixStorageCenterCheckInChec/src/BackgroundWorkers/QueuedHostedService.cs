/*
 * Hosted loop that takes BackgroundTask items off IBackgroundTaskQueue one at a time, awaiting
 * each before taking the next, until the host signals stop. Work runs strictly in order, so a slow
 * cleanup delays everything queued behind it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.BackgroundWorkers
{
    public class QueuedHostedService : BackgroundService
    {
        private readonly IBackgroundTaskQueue _taskQueue;
        private readonly ILogger<QueuedHostedService> _logger;

        public QueuedHostedService(IBackgroundTaskQueue taskQueue, ILogger<QueuedHostedService> logger)
        {
            _taskQueue = taskQueue;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Queued Hosted Service is running.");
            await BackgroundProcessing(stoppingToken);
        }

        private async Task BackgroundProcessing(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Waits until an item is available or the stopping token ends the wait.
                var workItem = await _taskQueue.DequeueAsync(stoppingToken);

                try
                {
                    // The stopping token is passed on so running work can see shutdown; a throwing
                    // item is logged and the loop moves on.
                    await workItem.WorkItem(stoppingToken);
                    _logger.LogInformation($"Processed background task '{workItem.WorkItemId}'.");

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error occurred executing {workItem.WorkItemId}.");
                }
            }
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Queued Hosted Service is stopping.");
            await base.StopAsync(stoppingToken);
        }

    }

}
