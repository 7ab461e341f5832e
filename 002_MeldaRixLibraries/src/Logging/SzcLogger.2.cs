/*
 * Implements the generic ILogger<T> by passing Log, IsEnabled and BeginScope unchanged to one
 * inner logger, which is chosen when each instance is created.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.Logging
{
        [ExcludeFromCodeCoverage]
        public class SzcLogger<T> : ILogger<T> where T : class
        {
                /// <summary>
                /// The field initializer runs once per instance. It uses the logger from
                /// V6Config.GetLogger&lt;T&gt;() when that is non-null and otherwise creates a new
                /// SzcLoggerInternal&lt;T&gt;.
                /// </summary>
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
}
