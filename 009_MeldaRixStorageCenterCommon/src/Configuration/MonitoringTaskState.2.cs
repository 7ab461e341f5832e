/*
 * Holds monitoring state: report timestamps, a storage connection flag and hash, and seven check
 * results. Each check starts as a NotChecked status, and ResetStatuses puts all seven back to
 * that. Status is computed from four of the checks by EvalStatus on every read, so it is never
 * stored and follows the current check values.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class MonitoringTaskState : ComponentStateBase
    {
        /// <summary>
        /// Expression-bodied, so each read builds a new MonitoringStatus and no two checks share an
        /// instance.
        /// </summary>
        private static MonitoringStatus InitialStatus => new(MonitoringResult.NotChecked, "Not checked yet.");

        /// <summary>
        /// DateTime.Now converts implicitly to a DateTimeOffset carrying the local offset.
        /// </summary>
        public DateTimeOffset ReportedAt { get; set; } = DateTime.Now;

        public DateTimeOffset NextReportAt { get; set; }

        public DateTimeOffset InsightsReportAt { get; set; }

        public MonitoringStatus Status => EvalStatus();

        public bool IsStorageConnected { get; set; }

        public int StorageConnectionHash { get; set; }

        public MonitoringStatus ConfigurationCheck { get; set; } = InitialStatus;

        public MonitoringStatus StorageConnectionCheck { get; set; } = InitialStatus;

        public MonitoringStatus StorageCenterHealthCheck { get; set; } = InitialStatus;

        public MonitoringStatus MeldaRixConnectionCheck { get; set; } = InitialStatus;

        public MonitoringStatus MeldaRixZoneServicesReportingCheck { get; set; } = InitialStatus;

        public MonitoringStatus MeldaRixStatusReportingCheck { get; set; } = InitialStatus;

        public MonitoringStatus CloudUploaderStatusCheck { get; set; } = InitialStatus;

        /// <summary>
        /// Timestamps, IsStorageConnected and StorageConnectionHash are left as they are.
        /// </summary>
        public void ResetStatuses()
        {
            ConfigurationCheck = InitialStatus;
            StorageConnectionCheck = InitialStatus;
            StorageCenterHealthCheck = InitialStatus;
            MeldaRixConnectionCheck = InitialStatus;
            MeldaRixZoneServicesReportingCheck = InitialStatus;
            MeldaRixStatusReportingCheck = InitialStatus;
            CloudUploaderStatusCheck = InitialStatus;
        }

        /// <summary>
        /// Returns the first non-Ok check in this order: configuration, health, status reporting,
        /// zone services. Only these four checks affect the result; the storage connection, MeldaRix
        /// connection and cloud uploader checks do not.
        /// </summary>
        private MonitoringStatus EvalStatus()
        {
            // Right after ResetStatuses, every check is NotChecked, so this line returns
            // ConfigurationCheck with "Not checked yet."
            if (ConfigurationCheck.Result != MonitoringResult.Ok) return ConfigurationCheck;
            if (StorageCenterHealthCheck.Result != MonitoringResult.Ok) return StorageCenterHealthCheck;
            if (MeldaRixStatusReportingCheck.Result != MonitoringResult.Ok) return MeldaRixStatusReportingCheck; 
            if (MeldaRixZoneServicesReportingCheck.Result != MonitoringResult.Ok) return MeldaRixZoneServicesReportingCheck;
            // All four checks are Ok by this point, so returning the health check yields an Ok
            // status.
            return StorageCenterHealthCheck;
        }
    }
}
