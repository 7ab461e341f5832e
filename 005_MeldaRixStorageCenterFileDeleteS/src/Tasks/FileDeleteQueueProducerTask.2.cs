/*
 * Runs one producer cycle. It records the run time in writable state, and when the period rounds
 * to 24 hours it waits until the off-peak window. It then starts the queue update thread, but only
 * on the primary config server or when PopulateQueueOnAllNodes is set.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileDeleteService.Services;
using MeldaRix.StorageCenter.FileDeleteService.Threads;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks;

public class FileDeleteQueueProducerTask : IServiceTask
{
    private readonly ILogger<FileDeleteQueueProducerTask> _logger;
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

    public async Task Execute(CancellationToken ct)
    {
        OnPremise.IsMeldaRixReachable();

        // LastRunTime is stored before any off-peak wait, so it marks when the cycle began, not
        // when the thread started.
        _state.TryUpdate(x => x.LastRunTime = DateTime.Now);

        // if default run period of 24 hours
        if (Convert.ToInt32(_options.Period.TotalHours) == 24)
        {
            // Convert.ToInt32 rounds to the nearest hour, with halves going to the even hour. A
            // delay of 2h29m waits 2 hours, 2h31m waits 3 hours, 2h30m waits 2 hours, and under 30
            // minutes waits nothing.
            var delayTimeInHours = Convert.ToInt32(_delayCalculator.GetDelayForOffPeakExecution().TotalHours);
            if (delayTimeInHours > 0)
            {
                // Cancelling ct during the wait throws out of Execute, so the thread is not
                // started and the exit message is not logged.
                await Task.Delay(TimeSpan.FromHours(delayTimeInHours), ct);
            }
        }

        try
        {
            // An unset IsPrimaryConfigServer counts as false.
            if (_options.PopulateQueueOnAllNodes ||
                _scOptions.IsPrimaryConfigServer.GetValueOrDefault())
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
            // Only NullReferenceException is caught here; any other failure from starting the
            // thread propagates to the caller.
            _logger.LogError(ex, "Execute Exception");
        }

        _logger.LogInformation("FileCleaner::OnGetFilesTimedEvent - Exit");
    }
}
