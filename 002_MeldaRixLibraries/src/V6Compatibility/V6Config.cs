/*
 * Holds one process-wide service provider from which options, writable options and loggers are
 * resolved through static calls. The static constructor builds a default provider for Product.V6
 * before any member is used. SetServiceProvider may later replace it with the host's provider, and
 * every getter reads whichever instance is current. The Get family throws
 * V6ConfigNotInitializedException only after the provider has been set to null; GetLogger returns
 * null in that case instead.
 */
using Microsoft.Extensions.Configuration;

using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using System;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.Libraries.V6Compatibility
{
    public static class V6Config
    {
        private static IServiceProvider _serviceProvider;

        /// <summary>
        /// The static constructor always runs before this body, so a provider passed here is never
        /// overwritten by the default one.
        /// </summary>
        public static void SetServiceProvider (IServiceProvider provider)
        {
            _serviceProvider = provider;
        }

        public static IServiceProvider ServiceProvider => _serviceProvider;

        static V6Config()
        {
            var optionsLogger = new SzcLogger<IOptionsManager>();
            // Options combine the default configuration with the V6 component configuration. The
            // state manager is built separately from the V6 component state, and both are
            // registered below as configuration managers.
            var optionsManager = new ConfigurationManager().AddDefaultConfiguration().AddComponentConfiguration(Product.V6, optionsLogger);

            var stateLogger = new SzcLogger<IStateManager>();
            var stateManager = new ConfigurationManager().AddComponentState(Product.V6, stateLogger).Build();

            // The open generic registration maps every ILogger<T> to SzcLoggerInternal<T>, which
            // is what GetLogger resolves. Passing true enables scope validation, so resolving a
            // scoped service from this root provider throws.
            _serviceProvider = new ServiceCollection()
                .AddSingleton<IConfiguration>(sp => (IConfiguration)optionsManager)
                .AddSingleton(typeof(ILogger<>), typeof(SzcLoggerInternal<>))
                .AddConfigurationManagers(
                    new SzcConfigurationManager((ConfigurationManager)optionsManager),
                    new SzcConfigurationManager((ConfigurationManager)stateManager))
                .AddComponentOptions(Product.V6).BuildServiceProvider(true);

        }

        public static ILogger<T> GetLogger<T>()
        {
            // The provider is copied to a local so that a concurrent SetServiceProvider cannot
            // swap it between the null check and the lookup.
            var sp = _serviceProvider;
            if (sp == null)
                return null;
            // GetService returns null when ILogger<T> is not registered.
            return sp.GetService<ILogger<T>>();
        }

        public static IWritableOptions<T> GetWritable<T>() where T : class, new()
        {
            if (_serviceProvider == null)
            {
                throw new V6ConfigNotInitializedException("V6 configuration proxy should be manually initialized by calling V6Config.SetServiceProvider() as soon as ServiceProvider instance is available.");
            }

            // The result is null when no IWritableOptions<T> is registered for T.
            return _serviceProvider.GetService<IWritableOptions<T>>();
        }

        public static IOptionsMonitor<T> GetOptions<T>() where T : class
        {
            if (_serviceProvider == null)
            {
                throw new V6ConfigNotInitializedException("V6 configuration proxy should be manually initialized by calling V6Config.SetServiceProvider() as soon as ServiceProvider instance is available.");
            }

            return _serviceProvider.GetService<IOptionsMonitor<T>>();
        }

        public static T Get<T>() where T : class
        {
            if (_serviceProvider == null)
            {
                throw new V6ConfigNotInitializedException("V6 configuration proxy should be manually initialized by calling V6Config.SetServiceProvider() as soon as ServiceProvider instance is available.");
            }

            var optionsMonitor = GetOptions<T>();

            // A null monitor yields null instead of throwing. Otherwise CurrentValue gives the
            // latest options value.
            return optionsMonitor?.CurrentValue;
        }
    }

    [Serializable]
    public sealed class V6ConfigNotInitializedException : Exception
    {
        public V6ConfigNotInitializedException(string message) : base(message)
        {
        }
    }
}
