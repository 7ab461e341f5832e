/*
 * Starts one deletion run on FileDeleteThread each time the task executes.
 * OnPremise.IsMeldaRixReachable is called first, and its exception stops the run before any state
 * is written. The current local time is then stored as LastRunTime in writable state. Only when
 * the configured period is exactly one day does the task wait for the delay from IDelayCalculator,
 * so a daily run starts off-peak; any other period starts deletion at once.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileDeleteService.Services;
using MeldaRix.StorageCenter.FileDeleteService.Threads;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks
{
    public class FileDeleteQueueProcessorTask : IServiceTask
    {
        private readonly ILogger<FileDeleteQueueProcessorTask> _logger;
        private readonly IWritableOptions<FileDeleteQueueProcessorTaskState> _state;
        private readonly FileDeleteQueueProcessorTaskOptions _options;
        private readonly IDelayCalculator _delayCalculator;
        private readonly FileDeleteThread _fileDeleteThread;

        public FileDeleteQueueProcessorTask(
            ILogger<FileDeleteQueueProcessorTask> logger,
            IOptionsSnapshot<FileDeleteQueueProcessorTaskOptions> options,
            IWritableOptions<FileDeleteQueueProcessorTaskState> state,
            IDelayCalculator delayCalculator,
            FileDeleteThread fileDeleteThread)
        {
            _logger = logger;
            _state = state;
            _options = options.Value;
            _delayCalculator = delayCalculator;
            _fileDeleteThread = fileDeleteThread;
        }

        public async Task Execute(CancellationToken ct)
        {
            // Throws, prevents deletion run when ssl upstream with improper config
            OnPremise.IsMeldaRixReachable();
            // LastRunTime is written before any delay, so it marks when the run was triggered, not
            // when deletion began.
            _state.TryUpdate(x => x.LastRunTime = DateTime.Now);

            if (_options.Period == TimeSpan.FromDays(1))
            {
                // Delays daily execution to off-peak hours
                TimeSpan delay = _delayCalculator.GetDelayForOffPeakExecution(true);
                // A zero or negative delay means deletion starts immediately.
                if (delay > TimeSpan.Zero)
                {
                    _logger.LogInformation($"Waiting for {delay:g} days. Scheduled wake-up time: {(DateTime.Now + delay):T}");
                    // Cancelling the token during the wait makes Task.Delay throw, so
                    // StartDeletion is never reached for this run.
                    await Task.Delay(delay, ct);
                }
            }

            _fileDeleteThread.StartDeletion();
        }
    }
}
