/*
 * Exposes reload notifications of one IConfiguration: OnChange forwards each callback to the
 * debounced OnChange extension, and the constructor subscribes once itself so every reload is
 * logged at debug level.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking
{
    public class ConfigurationChangeTracker: IConfigurationChangeTracker
    {
        private readonly IConfiguration _configuration;
        private readonly ILogger<ConfigurationChangeTracker> _logger;

        public ConfigurationChangeTracker(IConfiguration configuration, ILogger<ConfigurationChangeTracker> logger)
        {
            _configuration = configuration;
            _logger = logger;


            _configuration.OnChange(() => _logger.LogDebug(">>> Configuration changed! <<<"));
        }

        /// <summary>
        /// Each call adds a further subscription, with no way to remove it.
        /// </summary>
        public void OnChange(Action action) => _configuration.OnChange(action);
    }
}
