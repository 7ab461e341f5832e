namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Contains the monitor status report.
/// </summary>
/// <param name="Result">The result of the check.</param>
/// <param name="Message">Contains detail information about the test results.</param>
public record MonitoringStatus(MonitoringResult Result, string Message);
