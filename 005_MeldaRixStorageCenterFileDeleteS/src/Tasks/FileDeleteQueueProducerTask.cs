/*
 * Runs the producer step of the file delete queue. Each run records its start time, waits for the
 * off-peak window when the configured period is a day, and then starts the queue-filling thread.
 * The thread starts on every node if configured to, or else only on the primary config server. The
 * wait can be cancelled through the token passed to Execute.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileDeleteService.Services;
using MeldaRix.StorageCenter.FileDeleteService.Threads;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks;

/// <summary>
/// Periodic task that starts <see cref="UpdateQueueThread"/> to populate the
/// file delete queue. A daily run first waits for the off-peak window. By default
/// the thread is only started on the primary config node.
/// </summary>
public class FileDeleteQueueProducerTask : IServiceTask
{
    private readonly ILogger<FileDeleteQueueProducerTask> _logger;
    /// <summary>
    /// Writable state persisted across runs; only LastRunTime is set here.
    /// </summary>
    private readonly IWritableOptions<FileDeleteQueueProducerTaskState> _state;
    private readonly FileDeleteQueueProducerTaskOptions _options;
    private readonly StorageCenterOptions _scOptions;
    private readonly IDelayCalculator _delayCalculator;
    private readonly UpdateQueueThread _updateQueueThread;

    public FileDeleteQueueProducerTask(
        ILogger<FileDeleteQueueProducerTask> logger,
        IOptionsSnapshot<FileDeleteQueueProducerTaskOptions> options,
        IWritableOptions<FileDeleteQueueProducerTaskState> state,
        IOptionsSnapshot<StorageCenterOptions> scOptions,
        IDelayCalculator delayCalculator,
        UpdateQueueThread updateQueueThread)
    {
        _logger = logger;
        _state = state;
        _options = options.Value;
        _scOptions = scOptions.Value;
        _delayCalculator = delayCalculator;
        _updateQueueThread = updateQueueThread;
    }

    /// <inheritdoc />
    public async Task Execute(CancellationToken ct)
    {
        // Validate the connection before doing any work.
        _ = OnPremise.IsMeldaRixReachable();

        // The run time is saved before any off-peak wait, so it marks when the run began, not when
        // the thread started.
        _state.TryUpdate(x => x.LastRunTime = DateTime.Now);

        // TotalHours is rounded to an integer, so a period from 23.5 up to 24.5 hours counts as
        // daily.
        if (Convert.ToInt32(_options.Period.TotalHours) == 24)
        {
            // The delay is rounded to whole hours: 7.6 hours waits 8, and 0.4 hours waits nothing.
            // No random start delay is requested.
            var delay = Convert.ToInt32(_delayCalculator.GetDelayForOffPeakExecution().TotalHours);
            if (delay > 0)
            {
                // Cancelling the token ends the wait with an exception that leaves Execute, so the
                // thread is not started.
                await Task.Delay(TimeSpan.FromHours(delay), ct);
            }
        }

        try
        {
            // Only an explicit true counts as primary; without PopulateQueueOnAllNodes, other
            // nodes skip the thread.
            if (_options.PopulateQueueOnAllNodes || _scOptions.IsPrimaryConfigServer == true)
            {
                _logger.LogInformation("Starting UpdateQueue Thread");
                _updateQueueThread.Start();
            }
            else
            {
                _logger.LogInformation("Not starting UpdateQueue Thread");
            }
        }
        catch (NullReferenceException ex)
        {
            // Only a NullReferenceException is caught; any other error from Start propagates to
            // the caller.
            _logger.LogError(ex, "Execute Exception");
        }

        _logger.LogInformation("FileCleaner::OnGetFilesTimedEvent - Exit");
    }
}
