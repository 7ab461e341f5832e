using System;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// LogManager class that uses Microsoft.Extensions.Logging
    /// while maintaining the same interface for backward compatibility
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// One static logger serves every caller, under the LogManager category.
        /// </summary>
        private static readonly ILogger<LogManager> _logger = new SzcLogger<LogManager>();

        /// <summary>
        /// Protected constructor to prevent instantiation
        /// </summary>
        protected LogManager() { }

        /// <summary>
        /// Writes a log message at the specified level
        /// </summary>
        /// <param name="level">The log level (kept for compatibility but not used)</param>
        /// <param name="messageType">The message type that determines the log level</param>
        /// <param name="message">The message to log</param>
        public static void WriteLog(LogLevel level, LogMessageType messageType, string message)
        {
            // A failure in the mapped call is reported through WriteLog1 instead.
            try
            {
                // Map LogMessageType to Microsoft.Extensions.Logging log levels
                switch (messageType)
                {
                    case LogMessageType.FatalError:
                    case LogMessageType.Fatal:
                        _logger.LogCritical(message);
                        break;
                    case LogMessageType.Error:
                    case LogMessageType.ErrorInfo:
                    case LogMessageType.DatabaseOperationError:
                    case LogMessageType.SecurityAuditFailure:
                    case LogMessageType.Exception:
                    case LogMessageType.ERROR:
                    case LogMessageType.EXCEPTION:
                    case LogMessageType.Unexpected:
                        _logger.LogError(message);
                        break;
                    case LogMessageType.Warning:
                    case LogMessageType.DatabaseOperationWarning:
                    case LogMessageType.DebugWarning:
                    case LogMessageType.WARNING:
                        _logger.LogWarning(message);
                        break;
                    case LogMessageType.DebugInfo:
                    case LogMessageType.EnterExit:
                    case LogMessageType.Trace:
                    case LogMessageType.DebugMessage:
                    case LogMessageType.VERBOSE_LOGGING:
                    case LogMessageType.METHOD_BEGIN:
                    case LogMessageType.Debug:
                    case LogMessageType.DEBUG:
                    case LogMessageType.TRACE:
                        _logger.LogDebug(message);
                        break;
                    case LogMessageType.Information:
                    // Unknown message types log at information level.
                    default:
                        _logger.LogInformation(message);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Goes through WriteLog1 rather than WriteLog so a failing switch is not
                // re-entered. The report lands at debug level despite the Error type passed.
                WriteLog1(LogLevel.Normal, LogMessageType.Error, $"Exception thrown. Message: {ex.Message} Stacktrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Writes a log message at debug level
        /// </summary>
        /// <param name="level">The log level (kept for compatibility but not used)</param>
        /// <param name="messageType">The message type (kept for compatibility but not used)</param>
        /// <param name="message">The message to log</param>
        public static void WriteLog1(LogLevel level, LogMessageType messageType, string message)
        {
			// Always debug level. Both level and messageType are ignored.
			_logger.LogDebug(message);
        }
    }
}
