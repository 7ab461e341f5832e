/*
 * Writes messages to the Windows Application event log under a settable source name, registering
 * that source first if it does not exist yet.
 */
using System;
using System.Diagnostics;
using MeldaRix.Libraries.Logging;

namespace CloudStorageUploaderService
{
    internal class EventLogger
    {
        private const string LogName = "Application";
        private static string _eventSourceName = "MeldaRix";

        private EventLogger()
        {
        }

        public static string EventSourceName
        {
            get { return _eventSourceName; }
            set { _eventSourceName = value; }
        }

        /// <summary>
        /// Every exception, whether from registering the source or writing the entry, is swallowed,
        /// so callers never see a failure from this method.
        /// </summary>
        public static void LogEvent(string message, EventLogEntryType eventType)
        {
            try
            {
                var objEventLog = new EventLog(LogName);
                if (!EventLog.SourceExists(EventSourceName))
                {
                    EventLog.CreateEventSource(EventSourceName, LogName);
                }

                objEventLog.Source = EventSourceName;
                objEventLog.WriteEntry(message, eventType);
            }
            catch (Exception)
            {
            }
        }
    }
}
