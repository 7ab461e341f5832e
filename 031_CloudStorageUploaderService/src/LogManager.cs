/*
 * Forwards service log messages, formatted with their arguments, to the StorageCenter library
 * logger with a level and message type. Important, error and fatal messages are also copied to the
 * Windows event log as Error entries.
 */
using System;
using System.Diagnostics;

namespace CloudStorageUploaderService
{
    public static class LogManager
    {
        /// <summary>
        /// Verbose and Normal only; nothing goes to the event log.
        /// </summary>
        public static void WriteLine(string message, params object[] args)
        {
            MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.verbose, MeldaRix.Libraries.StorageCenter.LogMessageType.Normal, string.Format(message, args));
        }

        /// <summary>
        /// The library log gets the formatted text, while the event log gets the raw template
        /// without its arguments. The entry type is Error even though the message is only
        /// important.
        /// </summary>
        public static void LogImportant(string message, params object[] args)
        {
            MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.important, MeldaRix.Libraries.StorageCenter.LogMessageType.Normal, string.Format(message, args));

            try
            {
                EventLogger.LogEvent(message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.verbose, MeldaRix.Libraries.StorageCenter.LogMessageType.Error, 
                    string.Format("Could not write to event log: {0}", ex));
            }
        }

        /// <summary>
        /// Written at verbose level with the Error message type, then copied to the event log as an
        /// Error entry holding the raw template.
        /// </summary>
        public static void LogError(string message, params object[] args)
        {
            MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.verbose, MeldaRix.Libraries.StorageCenter.LogMessageType.Error, string.Format(message, args));

            try
            {
                EventLogger.LogEvent(message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.verbose, MeldaRix.Libraries.StorageCenter.LogMessageType.Error,
                    string.Format("Could not write to event log: {0}", ex));
            }
        }

        /// <summary>
        /// Main passes the exception text as the message with no arguments; it is logged at
        /// important level as Fatal and mirrored to the event log.
        /// </summary>
        public static void LogFatalError(string message, params object[] args)
        {
            MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.important, MeldaRix.Libraries.StorageCenter.LogMessageType.Fatal, string.Format(message, args));

            try
            {
                EventLogger.LogEvent(message, EventLogEntryType.Error);
            }
            catch (Exception ex)
            {
                MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.verbose, MeldaRix.Libraries.StorageCenter.LogMessageType.Error,
                    string.Format("Could not write to event log: {0}", ex));
            }
        }
    }
}
