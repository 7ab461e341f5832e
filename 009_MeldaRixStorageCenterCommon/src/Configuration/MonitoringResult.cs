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
    Warning
}
