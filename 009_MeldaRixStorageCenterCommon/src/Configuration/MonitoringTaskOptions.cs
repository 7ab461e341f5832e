namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// Configuration for the monitoring service
/// </summary>
public class MonitoringTaskOptions : ServiceTaskOptionsBase
{
}
