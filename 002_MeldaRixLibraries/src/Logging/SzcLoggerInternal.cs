/*
 * Adapts Microsoft.Extensions.Logging's ILogger<T> onto a log4net logger. The constructor picks a
 * log4net logger named after T with shortened prefixes. IsEnabled maps each LogLevel to a log4net
 * Level, and Log checks it before formatting the message and writing it at the matching level.
 * BeginScope pushes a short tag onto the logical-thread NDC stack and returns a tracker that logs
 * Enter and Exit and releases the tag when disposed.
 */
using log4net;
using log4net.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using Level = log4net.Core.Level;

namespace MeldaRix.Libraries.Logging
{
    [ExcludeFromCodeCoverage]
    public class SzcLoggerInternal<T> : ILogger<T> where T : class
    {
        private const string MeldaRixPrefix = "MeldaRix.";
        private const string StorageCenterPrefix = "StorageCenter.";
        private const string NestedDiagnosticContextTag = "NDC";
        private readonly ILog _log;

        public SzcLoggerInternal()
        {
            string fullName = typeof(T).FullName;
            // Shortens the logger name, for example "MeldaRix.StorageCenter.Foo.Bar" becomes
            // "SF.SC.Foo.Bar" and "MeldaRix.Foo" becomes "SF.Foo"; other names are kept unchanged.
            if (fullName.StartsWith(MeldaRixPrefix, StringComparison.OrdinalIgnoreCase))
            {
                fullName = fullName.Remove(0, MeldaRixPrefix.Length);
                if (fullName.StartsWith(StorageCenterPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    fullName = "SC." + fullName.Remove(0, StorageCenterPrefix.Length);
                }

                fullName = "SF." + fullName;
            }

            _log = LogManager.GetLogger(fullName);
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // The tag is the first 8 characters of a new GUID plus the state text, e.g.
            // "[1a2b3c4d: Import]"; a null state leaves the text after the colon empty.
            var scopeTag = $"[{Guid.NewGuid().ToString().Substring(0, 8)}: {state?.ToString()}]";
            // Push returns a handle that pops this tag when disposed; the tracker owns that
            // handle, so nested scopes should be disposed innermost first to keep the stack in
            // order.
            var parentScope = log4net.LogicalThreadContext.Stacks[NestedDiagnosticContextTag].Push(scopeTag);
            return new SzcLoggerScopeBoundaryTracker(this, parentScope, scopeTag);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            Level level;
            switch (logLevel)
            {
                case LogLevel.Debug:
                    level = Level.Debug;
                    break;
                case LogLevel.Information:
                    level = Level.Info;
                    break;
                case LogLevel.Warning:
                    level = Level.Warn;
                    break;
                case LogLevel.Error:
                    level = Level.Error;
                    break;
                case LogLevel.Critical:
                    level = Level.Critical;
                    break;
                // LogLevel.Trace and None fall back to Debug, so they count as enabled whenever
                // Debug is.
                default:
                    level = Level.Debug;
                    break;
            }

            return _log.Logger.IsEnabledFor(level);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The level check runs before the formatter check, so a null formatter is rejected
            // only when the level is enabled.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (formatter == null)
            {
                throw new ArgumentNullException(nameof(formatter));
            }

            // If this thread's NDC stack is empty, an empty entry is pushed and left in place, so
            // later calls on the same thread skip this step; it uses ThreadContext, while
            // BeginScope uses LogicalThreadContext.
            if (log4net.ThreadContext.Stacks[NestedDiagnosticContextTag].Count == 0)
            {
                log4net.ThreadContext.Stacks[NestedDiagnosticContextTag].Push(string.Empty);
            }

            string message = formatter(state, exception);
            switch (logLevel)
            {
                case LogLevel.Debug:
                    _log.Debug(message, exception);
                    break;
                case LogLevel.Information:
                    _log.Info(message, exception);
                    break;
                case LogLevel.Warning:
                    _log.Warn(message, exception);
                    break;
                case LogLevel.Error:
                    _log.Error(message, exception);
                    break;
                case LogLevel.Critical:
                    // Critical is written through Fatal, although IsEnabled tested Level.Critical
                    // for it.
                    _log.Fatal(message, exception);
                    break;
                // Trace and None are written at Info, although IsEnabled tested Debug for them.
                default:
                    _log.Info(message, exception);
                    break;
            }
        }
    }
}
