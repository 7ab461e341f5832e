/*
 * Settable logger configuration holding a log file directory and an extended-logging switch,
 * excluded from code coverage.
 */
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.Libraries.Logging
{
    [ExcludeFromCodeCoverage]
    public class SzcLoggerConfiguration
    {
        public string LogFilesPath { get; set; }
        public bool EnableExtendedLogging { get; set; }
    }
}
