/*
 * Sets up shared host services through chainable builder calls. AddDefaultServices swaps the
 * logging providers for log4net, eagerly creates the configuration change tracker and swaps in
 * this library's startup validator. AddWorkerServices lets the host run under the Windows service
 * manager or systemd and starts the service task runner. HandleSettingsInitCommand runs on a built
 * host. When the first argument is "init", it initializes the writable options of every registered
 * component options type and then ends the process.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static class HostConfigurationExtensions
{
    public static IHostApplicationBuilder AddDefaultServices(this IHostApplicationBuilder builder, string applicationName)
    {
        // ClearProviders removes any providers added earlier, so only the log4net provider gets
        // events; the application name becomes the log file name unless configuration supplies
        // one.
        builder.Logging.ClearProviders().AddLog4Net(applicationName);

        builder.Services.TryAddSingleton<IConfigurationChangeTracker, ConfigurationChangeTracker>();
        // Forces the tracker to be constructed when the host starts rather than on first
        // resolution, so change tracking is active before any consumer asks for it.
        builder.Services.ActivateSingleton<IConfigurationChangeTracker>();

        // Replace drops an existing IStartupValidator registration and adds this implementation
        // with a transient lifetime.
        builder.Services.Replace(new ServiceDescriptor(typeof(IStartupValidator), typeof(MeldaRix.StorageCenter.Common.Infrastructure.Configuration.StartupValidator), ServiceLifetime.Transient));

        return builder;
    }

    public static IHostApplicationBuilder AddWorkerServices(this IHostApplicationBuilder builder, string applicationName)
    {
        builder.Services.AddWindowsService(options => { options.ServiceName = applicationName; });

        builder.Services.AddSystemd();

        builder.Services.AddHostedService<ServiceTaskRunner>();

        return builder;
    }

    public static IHost HandleSettingsInitCommand(this IHost host)
    {
        var cla = Environment.GetCommandLineArgs();
        // Index 0 holds the executable path, so index 1 is the first user argument; the ToLower
        // comparison makes "Init" or "INIT" match as well.
        if (cla.Length <= 1 || cla[1].ToLower() != "init")
            return host;

        var components = host.Services.GetService<IOptions<ComponentRegistrationOptions>>()?.Value.Components;

        if (components != null)
        {
            foreach (var c in components)
            {
                // Only storage entries whose type derives from ComponentOptionsBase are
                // initialized; other configuration types are passed over.
                foreach (var t in c.ConfigurationStorage.Where(x => x.Type.IsAssignableTo(typeof(ComponentOptionsBase))).Select(x => x.Type))
                {
                    var instanceType = typeof(IWritableOptions<>).MakeGenericType(t);
                    // Builds the closed IWritableOptions<T> for the options type; when nothing is
                    // registered for it, the lookup yields null and the type is skipped.
                    if (host.Services.GetService(instanceType) is IWritableOptions writableOptions)
                    {
                        writableOptions.Init(false);
                    }
                }
            }
        }

        // Exits with code 0 so the host is never run in init mode.
        Environment.Exit(0);
        return host;
    }
}
