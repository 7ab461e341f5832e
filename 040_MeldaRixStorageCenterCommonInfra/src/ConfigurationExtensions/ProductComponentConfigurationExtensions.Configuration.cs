using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static partial class ProductComponentConfigurationExtensions
{
    /// <summary>
    /// Adds a component's settings files to the host's options manager and its state files to the
    /// state manager, and registers its options, validators and writable options. A host calls it
    /// for its own component (through ConfigureForProductComponent) and again for each other
    /// component whose settings it reads; all calls share one pair of managers.
    /// </summary>
    public static IHostApplicationBuilder AddConfigurationForProductComponent(this IHostApplicationBuilder builder, ProductComponent component)
    {
        var managers = GetOrAddConfigurationManagers(builder);

        managers.Options.AddComponentConfiguration(component, managers.Logger);
        managers.State.AddComponentState(component, managers.Logger);

        builder.Services.AddComponentOptions(component);

        return builder;
    }

    private sealed record ComponentConfigurationManagers(SzcConfigurationManager Options, SzcConfigurationManager State, ILogger Logger);

    /// <summary>
    /// The first call builds the managers: the options start from default.settings.json and
    /// common.settings.json, and are chained into the host's configuration so logging and shared
    /// settings read from them too. Load errors go to the bootstrap log, as the host's logging does
    /// not exist yet.
    /// </summary>
    private static ComponentConfigurationManagers GetOrAddConfigurationManagers(IHostApplicationBuilder builder)
    {
        if (builder.Properties.TryGetValue(typeof(ComponentConfigurationManagers), out var existing))
            return (ComponentConfigurationManagers)existing;

        var logger = Log4NetLoggerProvider.BootstrapLogger<IOptionsManager>(builder.Environment.ApplicationName);

        var options = new SzcConfigurationManager(new ConfigurationManager(), false, logger);
        options.AddDefaultConfiguration();

        var state = new SzcConfigurationManager(new ConfigurationManager(), false, logger);

        builder.Services.AddConfigurationManagers(options, state);
        builder.Configuration.AddConfiguration(options, shouldDisposeConfiguration: false);

        var managers = new ComponentConfigurationManagers(options, state, logger);
        builder.Properties[typeof(ComponentConfigurationManagers)] = managers;

        return managers;
    }
}
