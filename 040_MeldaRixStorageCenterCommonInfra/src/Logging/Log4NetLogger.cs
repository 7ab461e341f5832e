/*
 * Adapts the Microsoft logging interface to log4net. The constructor turns the category into a
 * log4net logger name. Scopes are pushed onto a logical-thread NDC stack, which the provider's
 * layout prints through %property{NDC}. Log maps each framework level onto a log4net method. Level
 * filtering happens in log4net, not here.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using log4net;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Infrastructure.Logging;

[ExcludeFromCodeCoverage]
public class Log4NetLogger : ILogger
{
    private const String MeldaRixPrefix = "MeldaRix.";
    private const String StorageCenterPrefix = "StorageCenter.";
    private const String NestedDiagnosticContextTag = "NDC";

    private readonly ILog _log;

    public Log4NetLogger(string categoryName)
    : this(null, categoryName) { }

    public Log4NetLogger(string? repositoryName, string categoryName)
    {
        String loggerName = categoryName;
        // Names are shortened: "MeldaRix.StorageCenter.X" becomes "SF.SC.X", "MeldaRix.Y" becomes
        // "SF.Y"; others stay as given.
        if (loggerName.StartsWith(MeldaRixPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // Prefix matching ignores case, but the rest keeps its original casing; for example
            // "meldarix.Foo" becomes "SF.Foo".
            loggerName = loggerName[MeldaRixPrefix.Length..];

            if (loggerName.StartsWith(StorageCenterPrefix, StringComparison.OrdinalIgnoreCase))
            {
                loggerName = "SC." + loggerName[StorageCenterPrefix.Length..];
            }

            loggerName = "SF." + loggerName;
        }

        // When a repository name is given, the unshortened categoryName is used, so the shortened
        // name applies only to the default repository.
        _log = String.IsNullOrWhiteSpace(repositoryName) ? LogManager.GetLogger(loggerName) : LogManager.GetLogger(repositoryName, categoryName);
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        var value = $"[{state}]";
        // The state is bracketed, so a scope "Sync" prints as "[Sync]"; disposing the returned
        // handle pops that entry, so nested scopes must be disposed innermost first.
        return log4net.LogicalThreadContext.Stacks[NestedDiagnosticContextTag].Push(value);
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level is reported enabled, so filtering is left to the repository threshold, root
        // level and appender thresholds.
        return true;
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception exception,
        Func<TState, Exception?, string> formatter)
    {
        if (formatter == null)
            throw new ArgumentNullException(nameof(formatter));

        // Ensure the top of the stack at least contains an empty string.
        if (log4net.LogicalThreadContext.Stacks[NestedDiagnosticContextTag].Count == 0)
        {
            log4net.LogicalThreadContext.Stacks[NestedDiagnosticContextTag].Push(string.Empty);
        }

        var message = formatter(state, exception);
        // Trace and Debug both go to log4net Debug; None and any other value fall through to Info.
        switch (logLevel)
        {
            case LogLevel.Trace:
            case LogLevel.Debug:
                _log.Debug(message, exception); break;

            case LogLevel.Information:
                _log.Info(message, exception); break;

            case LogLevel.Warning:
                _log.Warn(message, exception); break;

            case LogLevel.Error:
                _log.Error(message, exception); break;

            case LogLevel.Critical:
                _log.Fatal(message, exception); break;

            default:
                _log.Info(message, exception); break;
        }
    }
}
