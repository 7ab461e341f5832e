/*
 * When cloud storage is enabled on premises, this service task asks SpaceHealth whether persistent
 * storage still has enough room. If it does not, FileDeleteUtility cleans up persistent storage
 * using the configured unexpected-threshold period. Options are read once from the snapshot when
 * the task is constructed. Any exception from the check or the cleanup is logged and swallowed,
 * and the method returns a completed task on every path, so the caller never sees a failure.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.StorageCenter.FileDeleteService.Services;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.FileDeleteService.Tasks
{
    public class DiskSpaceThresholdCleanupTask : IServiceTask
    {
        private readonly ILogger<DiskSpaceThresholdCleanupTask> _logger;
        private readonly DiskSpaceThresholdCleanupTaskOptions _options;
        private readonly SpaceHealth _spaceHealth;
        private readonly FileDeleteUtility _fileDeleteUtility;

        public DiskSpaceThresholdCleanupTask(
            ILogger<DiskSpaceThresholdCleanupTask> logger,
            IOptionsSnapshot<DiskSpaceThresholdCleanupTaskOptions> options,
            SpaceHealth spaceHealth,
            FileDeleteUtility fileDeleteUtility)
        {
            _logger = logger;
            _options = options.Value;
            _spaceHealth = spaceHealth;
            _fileDeleteUtility = fileDeleteUtility;
        }

        public Task Execute(CancellationToken ct)
        {
            // When cloud storage is not enabled, nothing is checked and the task completes at
            // once.
            if (OnPremise.IsCloudStorageEnabled())
            {
                try
                {
                    // Check persistent storage space health
                    bool isAboveThreshold = _spaceHealth.GetSpaceHealth();
                    // A false result means space is short; a true result only logs that space is
                    // fine.
                    if (!isAboveThreshold)
                    {
                        _logger.LogWarning("Threshold reached, triggering cleanup");
                        // CacheCleanupFileThresholdPeriodUnexpected from the options is used only
                        // on this low-space path.
                        _fileDeleteUtility.CleanUpPersistentStorage(_options.CacheCleanupFileThresholdPeriodUnexpected);
                    }
                    else
                    {
                        _logger.LogInformation("SpaceHealth is good.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        $"Caught exception while check space health");
                }
            }

            return Task.CompletedTask;
        }
    }
}
