/*
 * Adapts Microsoft.Extensions.Logging to log4net. SzcLogger forwards every call to the logger that
 * V6Config supplies, or to SzcLoggerInternal when there is none. SzcLoggerInternal names a log4net
 * logger after the type with shortened prefixes and maps log levels onto log4net levels. It tracks
 * scopes on log4net's per-thread "NDC" stack. A scope returns SzcLoggerScopeBoundaryTracker, which
 * logs "Enter" when created and "Exit" when disposed, and then pops its stack entry.
 */
using log4net;
using log4net.Core;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.V6Compatibility;
using System;
using System.Diagnostics.CodeAnalysis;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.Libraries.Logging
{
    [ExcludeFromCodeCoverage]
    public class SzcLogger<T> : ILogger<T> where T : class
    {
        // For customer facing changes, we are trying to transition from the log4.net logger to the M.E.Logging logger.
        // For the purpose of the initial version (6.10.0), we simply want to delegate the functionality we already have.
        // This will help us update V6 code to use the new interface without needing to fully rely on the M.E. logger.

        private readonly ILogger<T> _loggerImplementation = V6Config.GetLogger<T>() ?? new SzcLoggerInternal<T>();

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            _loggerImplementation.Log(logLevel, eventId, state, exception, formatter);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _loggerImplementation.IsEnabled(logLevel);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return _loggerImplementation.BeginScope(state);
        }
    }

    [ExcludeFromCodeCoverage]
    public class SzcLoggerInternal<T> : ILogger<T> where T : class
    {
        private const string MeldaRixPrefix = "MeldaRix.";
        private const string StorageCenterPrefix = "StorageCenter.";
        private const string NestedDiagnosticContextTag = "NDC";

        private readonly ILog _log;

        public SzcLoggerInternal()
        {
            // Prefixes match ignoring case. "MeldaRix.StorageCenter.Foo" becomes "SF.SC.Foo" and
            // "MeldaRix.Bar" becomes "SF.Bar". Other namespaces pass unchanged, and
            // "StorageCenter." is only shortened after "MeldaRix." was stripped.
            var logProviderName = typeof(T).FullName;

            if (logProviderName.StartsWith(MeldaRixPrefix, StringComparison.OrdinalIgnoreCase))
            {
                logProviderName = logProviderName.Remove(0, MeldaRixPrefix.Length);

                if (logProviderName.StartsWith(StorageCenterPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    logProviderName = "SC." + logProviderName.Remove(0, StorageCenterPrefix.Length);
                }

                logProviderName = "SF." + logProviderName;
            }

            _log = LogManager.GetLogger(logProviderName);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // The tag holds the first 8 characters of a new GUID plus the state, e.g. "[1a2b3c4d:
            // Upload]", so nested or concurrent scopes can be told apart.
            var tag = $"[{Guid.NewGuid().ToString().Substring(0, 8)}: {state}]";
            // log4net's Push returns an IDisposable that pops this entry; the tracker disposes it
            // on exit, so scopes must be disposed in reverse order of creation.
            var parent = log4net.ThreadContext.Stacks[NestedDiagnosticContextTag].Push(tag);

            // The tracker logs "Enter" through this logger after the push, so that line already
            // carries the new tag.
            return new SzcLoggerScopeBoundaryTracker(this, parent, tag);
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            Level enabledLevel;

            // Trace, None and any other value fall to Debug, so they are enabled exactly when
            // Debug is.
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    enabledLevel = Level.Debug;
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    enabledLevel = Level.Info;
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    enabledLevel = Level.Warn;
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    enabledLevel = Level.Error;
                    break;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    enabledLevel = Level.Critical;
                    break;
                default:
                    enabledLevel = Level.Debug;
                    break;
            }

            return _log.Logger.IsEnabledFor(enabledLevel);
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (formatter == null)
            {
                throw new ArgumentNullException(nameof(formatter)); // minimal null checking following the M.E pattern
            }

            // Ensures the NDC stack is never empty when a message is written; the empty entry is
            // pushed once per thread and stays, so later calls skip this.
            if (log4net.ThreadContext.Stacks[NestedDiagnosticContextTag].Count == 0)
            {
                log4net.ThreadContext.Stacks[NestedDiagnosticContextTag].Push(string.Empty);
            }

            var message = formatter(state, exception);

            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    _log.Debug(message, exception);
                    return;
                case Microsoft.Extensions.Logging.LogLevel.Information:
                    _log.Info(message, exception);
                    return;
                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    _log.Warn(message, exception);
                    return;
                case Microsoft.Extensions.Logging.LogLevel.Error:
                    _log.Error(message, exception);
                    return;
                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    _log.Fatal(message, exception);
                    return;
                // Trace and None end up as Info messages, but only when Debug logging is enabled,
                // because IsEnabled checks them as Debug.
                default:
                    _log.Info(message, exception);
                    return;
            }
        }
    }

    /// <summary>
    /// Settings read by SzcLoggerSetup: the log file path and whether the threshold drops from Info
    /// to All.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SzcLoggerConfiguration
    {
        public string LogFilesPath { get; set; }

        public bool EnableExtendedLogging { get; set; }
    }

    public class SzcLoggerScopeBoundaryTracker : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IDisposable _parentScope;
        private readonly string _scopeTag;

        public SzcLoggerScopeBoundaryTracker(ILogger logger, IDisposable parentScope, string scopeTag)
        {
            _logger = logger;
            _parentScope = parentScope;
            _scopeTag = scopeTag;

            _logger.LogDebug("Enter");
        }

        /// <summary>
        /// Logs the exit with the trimmed tag, then pops the stack entry, so the Exit line still
        /// shows the scope in NDC.
        /// </summary>
        public void Dispose()
        {
            _logger.LogDebug(_scopeTag?.Trim() + " - Exit");
            _parentScope.Dispose();
        }
    }
}
