using System.Collections.Generic;
using MeldaRix.StorageCenter.Web.Configuration.Models;

namespace MeldaRix.StorageCenter.Web.Configuration.ViewModels
{
    /// <summary>
    /// The Monitoring page: one status row per config type, the ICAP and preview results the rows
    /// are built from, and the queue statistics.
    /// </summary>
    public class MonitoringViewModel : BaseViewModel
    {
        public List<string> ConfigTypes { get; set; } = new List<string>();

        public List<ConfigServiceToMonitor> ServicesToMonitor { get; set; } = new List<ConfigServiceToMonitor>();

        public ConfigServiceToMonitor DLPService { get; set; }

        public ConfigServiceToMonitor AVService { get; set; }

        public ConfigServiceToMonitor FilePreviewService { get; set; }

        public string ProxyEmailStats { get; set; }

        public string QueueStats { get; set; }
    }
}
