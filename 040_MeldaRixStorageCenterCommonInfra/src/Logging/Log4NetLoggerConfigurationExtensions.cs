/*
 * Registers the log4net provider with the logging builder. Options are bound from the provider's
 * configuration section, a change-token source lets the options monitor reload them, and the
 * provider is added as a singleton. A post-configure step supplies the default log file name when
 * configuration does not set one.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

public static class Log4NetLoggerConfigurationExtensions
{
    public static ILoggingBuilder AddLog4Net(this ILoggingBuilder builder, string defaultLogFileName)
    {
        // Enables provider-specific configuration, which Log4NetLoggerConfigureOptions needs in
        // order to receive its section.
        builder.AddConfiguration();

        builder.Services.AddSingleton<IOptionsChangeTokenSource<Log4NetLoggerOptions>, LoggerProviderOptionsChangeTokenSource<Log4NetLoggerOptions, Log4NetLoggerProvider>>();
        builder.Services.AddSingleton<IConfigureOptions<Log4NetLoggerOptions>, Log4NetLoggerConfigureOptions>();
        builder.Services.AddSingleton<ILoggerProvider, Log4NetLoggerProvider>();

        // PostConfigure runs after every Configure step, so ??= only fills the name when binding
        // left it null.
        builder.Services.PostConfigure<Log4NetLoggerOptions>(opts => { opts.LogFileName ??= defaultLogFileName; });

        return builder;
    }
}
