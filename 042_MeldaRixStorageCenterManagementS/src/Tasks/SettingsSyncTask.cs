/*
 * Pulls all configuration from the primary config server each time the task runs, but only when a
 * primary URL is configured and differs from this service's own config URL. The fetch runs
 * synchronously, so the returned task has already finished.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using MeldaRix.Libraries.StorageCenter;
namespace MeldaRix.StorageCenter.ManagementService.Tasks
{
    /// <summary>
    /// Keeps settings in sync when a primary settings server is being used.
    /// </summary>
    public class SettingsSyncTask : IServiceTask
    {
        private readonly IOptionsSnapshot<StorageCenterOptions> _scOptions;

        public SettingsSyncTask(IOptionsSnapshot<StorageCenterOptions> scOptions)
        {
            _scOptions = scOptions;
        }

        public Task Execute(CancellationToken ct)
        {
            // If the primary URL is unset, or equals ConfigServiceUrl, the task does nothing.
            if (_scOptions.Value.PrimaryConfigServiceUrl.HasValue()
             && _scOptions.Value.PrimaryConfigServiceUrl != _scOptions.Value.ConfigServiceUrl)
                {
                    ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer, false, null, null, false);
                }
            
            // The work above blocks until done, so a completed task is returned instead of
            // awaiting anything.
            return Task.CompletedTask;
        }
    }
}
