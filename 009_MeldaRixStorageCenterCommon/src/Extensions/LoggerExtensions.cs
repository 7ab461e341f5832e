using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Common.Extensions;

/// <summary>
/// Contains useful extensions for ILoggers.
/// </summary>
public static class LoggerExtensions
{
    /// <summary>
    /// This calls the ILogger instance method, not this extension, so there is no recursion. The
    /// scope state is the calling member's name.
    /// </summary>
    public static IDisposable BeginScope(
        this ILogger logger,
        [CallerMemberName] string memberName = "caller") =>
        logger.BeginScope(memberName);

    public static IDisposable LogBeginScope(
        this ILogger logger,
        [CallerMemberName] string memberName = "caller")
    {
        var parentScope = logger.BeginScope(memberName);
        return new LoggerScopeBoundaryTracker(logger, parentScope);
    }

    private sealed class LoggerScopeBoundaryTracker : IDisposable
    {
        private readonly ILogger _logger;
        private readonly IDisposable _parentScope;

        public LoggerScopeBoundaryTracker(ILogger logger, IDisposable parentScope)
        {
            _logger = logger;
            _parentScope = parentScope;
            logger.LogDebug("Enter"); // real debug message! this class is used inside a <using()> block.
        }

        public void Dispose()
        {
            // "Exit" is logged before the scope is disposed so it still carries the scope.
            // BeginScope may return null.
            _logger.LogDebug("Exit"); // real debug message! this class is used inside a <using()> block.
            _parentScope?.Dispose();
        }
    }
}
