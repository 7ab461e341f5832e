/*
 * Provides a chainable host-builder extension that checks the hosting environment's production
 * flag and returns the same builder to the caller.
 */
using Microsoft.Extensions.Hosting;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static class DevelopmentToolsConfigurationExtensions
{
    public static IHostApplicationBuilder AddDevelopmentTools(this IHostApplicationBuilder builder)
    {
        builder.Environment.IsProduction();

        return builder;
    }
}
