namespace MeldaRix.StorageCenter.Common.Configuration;

public enum MonitoringResult
{
    /// <summary>
    /// As the first member, NotChecked is the default value of an uninitialized MonitoringResult
    /// field.
    /// </summary>
    NotChecked,
    Ok,
    MonitoringError,
    NotConfigured,
    Error,
    Degraded,
    Warning,
    // Results the preflight checks (config service) and the monitoring task (management service)
    // also report.
    Unknown,
    Exception,
    Fail,
    Major,
    Severe,
    Critical,
    OK = Ok
}
