/*
 * Single-method contract that returns a MonitoringViewModel synchronously.
 */
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Services
{
    public interface IStorageMonitoringService
    {
        MonitoringViewModel GetViewModel();
    }
}
