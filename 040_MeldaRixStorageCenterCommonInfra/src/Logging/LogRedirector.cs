/*
 * Presents an existing untyped logger as ILogger<T> by forwarding every call unchanged; T plays no
 * part in the output.
 */
using System;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

public class LogRedirector<T> : ILogger<T>
{
    private readonly ILogger _logger;

    public LogRedirector(ILogger logger)
    {
        _logger = logger;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception?, string> formatter)
    {
        _logger.Log(logLevel, eventId, state, exception, formatter);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return _logger.IsEnabled(logLevel);
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        return _logger.BeginScope(state);
    }
}
