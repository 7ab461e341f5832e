/*
 * Tracks the monitoring task's timestamps, storage connection data and seven check results. It
 * also derives an overall Status from some of those checks each time Status is read. ResetStatuses
 * returns every check to not-checked and leaves the timestamps and connection fields unchanged.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class MonitoringTaskState : ComponentStateBase
{
    /// <summary>
    /// This is a property, so each access builds a new record instead of sharing one instance.
    /// </summary>
    private static MonitoringStatus InitialStatus => new (MonitoringResult.NotChecked, "Not checked yet.");

    public DateTimeOffset ReportedAt { get; set; } = DateTime.Now;
    public DateTimeOffset NextReportAt { get; set; }
    public DateTimeOffset InsightsReportAt { get; set; }
    public MonitoringStatus ConfigurationCheck { get; set; } = InitialStatus;
    public MonitoringStatus StorageConnectionCheck { get; set; } = InitialStatus;
    public MonitoringStatus StorageCenterHealthCheck { get; set; } = InitialStatus;
    public MonitoringStatus MeldaRixConnectionCheck { get; set; } = InitialStatus;
    public MonitoringStatus MeldaRixZoneServicesReportingCheck { get; set; } = InitialStatus;
    public MonitoringStatus MeldaRixStatusReportingCheck { get; set; } = InitialStatus;
    public MonitoringStatus CloudUploaderStatusCheck { get; set; } = InitialStatus;

    public MonitoringStatus Status => EvalStatus();

    public bool IsStorageConnected { get; set; }
    public int StorageConnectionHash { get; set; }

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
    /// Returns the first check that is not Ok, in this order: configuration, health, status
    /// reporting, zone services. If all four are Ok, it returns the health check. The storage
    /// connection, MeldaRix connection and cloud uploader checks are never consulted. After
    /// ResetStatuses, Status is the configuration check.
    /// </summary>
    private MonitoringStatus EvalStatus()
    {
        if (ConfigurationCheck.Result != MonitoringResult.Ok)
        {
            return ConfigurationCheck;
        }

        if (StorageCenterHealthCheck.Result != MonitoringResult.Ok)
        {
            return StorageCenterHealthCheck;
        }

        if (MeldaRixStatusReportingCheck.Result != MonitoringResult.Ok)
        {
            return MeldaRixStatusReportingCheck;
        }

        if (MeldaRixZoneServicesReportingCheck.Result != MonitoringResult.Ok)
        {
            return MeldaRixZoneServicesReportingCheck;
        }

        return StorageCenterHealthCheck;
    }
}
