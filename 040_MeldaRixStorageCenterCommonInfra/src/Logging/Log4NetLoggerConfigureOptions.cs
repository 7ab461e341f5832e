/*
 * Fills Log4NetLoggerOptions from the logging configuration section that belongs to this provider,
 * either under its full type name or under the "Log4Net" alias.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Options;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

public sealed class Log4NetLoggerConfigureOptions : IConfigureOptions<Log4NetLoggerOptions>
{
    private readonly IConfiguration _configuration;

    public Log4NetLoggerConfigureOptions(ILoggerProviderConfiguration<Log4NetLoggerProvider> providerConfiguration)
    {
        _configuration = providerConfiguration.Configuration;
    }

    public void Configure(Log4NetLoggerOptions options)
    {
        // Bind only sets properties whose keys exist in the section, so missing keys keep the
        // defaults from Log4NetLoggerOptions.
        _configuration.Bind(options);
    }
}
