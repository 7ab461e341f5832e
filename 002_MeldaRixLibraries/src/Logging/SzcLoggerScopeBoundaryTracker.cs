/*
 * Marks the edges of a logger scope: constructing it logs "Enter" at Debug, and Dispose logs
 * "Exit" and then disposes the parent scope handle it was given, which ends that scope.
 */
using Microsoft.Extensions.Logging;
using System;

namespace MeldaRix.Libraries.Logging
{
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

        public void Dispose()
        {
            _logger.LogDebug("Exit");
            _parentScope.Dispose();
        }
    }
}
