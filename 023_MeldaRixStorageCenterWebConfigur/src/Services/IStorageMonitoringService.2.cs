/*
 * A one-member contract that builds the monitoring page's view model.
 */
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    public interface IStorageMonitoringService
    {
        public MonitoringViewModel GetViewModel();
    }
}
