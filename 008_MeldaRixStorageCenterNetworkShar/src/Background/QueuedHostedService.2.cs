/*
 * Runs as a hosted background service that takes work items from the injected queue one at a time
 * and awaits each before taking the next. It passes the host's stopping token to both the dequeue
 * and the item. Each item's exceptions are logged with its identifier and swallowed, so the loop
 * keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Background
{
	public class QueuedHostedService : BackgroundService
	{
		private readonly IBackgroundTaskQueue _taskQueue;
		private readonly ILogger<QueuedHostedService> _logger;

		public QueuedHostedService(IBackgroundTaskQueue taskQueue,
			ILogger<QueuedHostedService> logger)
		{
			_taskQueue = taskQueue;
			_logger = logger;
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			_logger.LogInformation($"Queued Hosted Service is running.");

			await BackgroundProcessing(stoppingToken);
		}

		private async Task BackgroundProcessing(CancellationToken stoppingToken)
		{
			while (!stoppingToken.IsCancellationRequested)
			{
				// The dequeue sits outside the try, so a failure here ends the loop instead of
				// being logged.
				var workItem = await _taskQueue.DequeueAsync(stoppingToken);

				try
				{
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
			_logger.LogInformation($"Queued Hosted Service is stopping.");

			await base.StopAsync(stoppingToken);
		}
	}
}
