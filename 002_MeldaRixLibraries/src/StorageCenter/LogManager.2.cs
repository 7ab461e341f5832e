/*
 * Sends a message to one shared logger at a severity chosen from its message type: FatalError
 * becomes critical, Error becomes error, Warning becomes warning, and every other type becomes
 * information. If that call throws, WriteLog builds a text from the exception's message and stack
 * trace and hands it to WriteLog1, which writes it at debug level.
 */
using System;
using System.Web;
using MeldaRix.Libraries.Exceptions;
using log4net;
using MeldaRix.Libraries.Logging;
using Microsoft.Extensions.Logging;

namespace MeldaRix.Libraries.StorageCenter
{
    public class LogManager
    {
        /// <summary>
        /// The protected constructor stops outside code from creating instances; every member is
        /// static.
        /// </summary>
        protected LogManager()
        {

        }

        private static readonly ILogger<LogManager> _logger = new SzcLogger<LogManager>();

        public static void WriteLog(LogLevel level, LogMessageType messageType, String message)
        {
            try
            {
                switch (messageType)
                {
                    case LogMessageType.FatalError:
                        _logger.LogCritical(message);
                        break;

                    case LogMessageType.Error:
                        _logger.LogError(message);
                        break;

                    case LogMessageType.Warning:
                        _logger.LogWarning(message);
                        break;

                    default:
                        _logger.LogInformation(message);
                        break;

                }
            }
            catch (Exception ex)
            {
                // The failure report goes through WriteLog1 rather than WriteLog, so a failing
                // logger cannot loop back into this catch; an exception thrown inside WriteLog1
                // goes to the caller.
                WriteLog1(LogLevel.Normal, LogMessageType.Error, "Exception thrown. Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);

            }
        }

        public static void WriteLog1(LogLevel level, LogMessageType messageType, String message)
        {
            _logger.LogDebug(message);
         }
    }
}
