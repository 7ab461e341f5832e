/*
 * Fills Monitoring from IStorageMonitoringService on each GET; there is no POST handler.
 * PageModelWithAuthID copies the AuthID claim before OnGet runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.Services;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    public class MonitoringModel : PageModelWithAuthID
    {
        private readonly IStorageMonitoringService _storageMonitoringService;
       
        public MonitoringModel(IStorageMonitoringService storageMonitoringService)
        {
            _storageMonitoringService = storageMonitoringService;
        }

        [BindProperty(SupportsGet = true)]
        public MonitoringViewModel Monitoring { get; set; }

        public void OnGet()
        {            
            // The view model is rebuilt on every request.
            Monitoring = _storageMonitoringService.GetViewModel();           
        }
    }
}
