/*
 * Tracks the latest outcome of each email message and publishes success and failure totals to the
 * registry. Record overwrites the entry for a message ID, so a message counts once, under its most
 * recent status. When asked, it writes the counts of Succeeded and Failed entries updated within
 * MonitoringTimeWindow. These writes happen at most once per minute across threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using log4net;
using MeldaRix.Libraries.StorageCenter;

namespace ProxyEmailService
{
    public class MessageStatus
    {
        public MessageStatus(StatusMonitor.StatusType status = StatusMonitor.
            StatusType.New)
        {
            Status = status;
            // Local time is used here and in every window comparison, so all timestamps share one
            // clock.
            LastUpdatedTime = DateTime.Now;
        }

        public DateTime LastUpdatedTime { get; private set; }
        public StatusMonitor.StatusType Status { get; private set; }
    }

    public class StatusMonitor
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(StatusMonitor));
        private static readonly object Baton = new object();
        private DateTime _lastWriteTime = DateTime.MinValue;
        private readonly TimeSpan _minDelayBetweenRegUpdates = TimeSpan.FromMinutes(1);
        public readonly TimeSpan MonitoringTimeWindow;

        /// <summary>
        /// Entries are never removed. GetCount grows with every distinct message ID, while the
        /// windowed counts skip old entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, MessageStatus> _statusBag = new ConcurrentDictionary<string, MessageStatus>();

        public StatusMonitor()
        {
            // Window in whole hours from app settings, defaulting to 24.
            MonitoringTimeWindow = TimeSpan.FromHours(Convert.ToInt32(ConfigurationManager.AppSettings["MonitoringTimeWindowHours"] ?? "24"));
        }

        public void Record(string messageId, StatusType status = StatusType.New, bool writeStats = false)
        {
            // Blank IDs are not stored, but writeStats still triggers a registry update.
            if (!string.IsNullOrWhiteSpace(messageId))
            {
                _statusBag[messageId] = new MessageStatus(status);
            }

            if (writeStats)
            {
                WriteMessageStatisticsToRegistry();
            }
        }

        private bool WriteMessageStatisticsToRegistry()
        {
            // Don't update registry too often
            if (TimeSinceLastWrite < _minDelayBetweenRegUpdates)
            {
                return false;
            }

            // Write to the registry.
            lock (Baton)
            {
                // Don't update registry too often
                if (TimeSinceLastWrite < _minDelayBetweenRegUpdates)
                {
                    return false;
                }

                // The interval is checked before the lock and again inside it, so only one thread
                // writes per minute. _lastWriteTime is set only after both values are stored, so a
                // failed write is retried on the next call.
                long successCount = GetCountByStatus(StatusType.Succeeded, MonitoringTimeWindow);
                long failureCount = GetCountByStatus(StatusType.Failed, MonitoringTimeWindow);

                if (!OnPremise.setRegistryValueWithinSubFolder("EmailStatistics", "SuccessCount", successCount.ToString()))
                {
                    return false;
                }

                if (!OnPremise.setRegistryValueWithinSubFolder("EmailStatistics", "FailureCount", failureCount.ToString()))
                {
                    return false;
                }

                // Do not touch registry again in delta time
                _lastWriteTime = DateTime.Now;
            }
            return true;
        }

        private TimeSpan TimeSinceLastWrite
        {
            get { return DateTime.Now - _lastWriteTime; }
        }

        public long GetCount()
        {
            return _statusBag.Count;
        }

        public long GetCountByStatus(StatusType status)
        {
            return _statusBag.Values.Count(v => v.Status == status);
        }

        public long GetCountByStatus(StatusType status, TimeSpan since)
        {
            // An entry counts when it was updated after now minus the window; with 24 hours, a
            // message recorded 25 hours ago is excluded.
            return _statusBag.Values.Count(v => v.Status == status && v.LastUpdatedTime > (DateTime.Now - since));
        }

        public IDictionary<StatusType, int> GetCountGroupedByStatus(TimeSpan since)
        {
            return _statusBag.Values.Where(v => v.LastUpdatedTime > (DateTime.Now - since))
                             .GroupBy(v => v.Status)
                             .ToDictionary(g => g.Key, g => g.Count());
        }

        public enum StatusType
        {
            New,
            Succeeded,
            Failed,
            Abandoned
        }
    }
}
