/*
 * Proxy settings page that works as a two-step toggle. GET loads the saved NetworkConfig in read
 * mode, one Save post switches to edit mode, and the next Save post stores the edited values
 * through IStorageNetworkService. ReadMode and SaveClicked travel back and forth through form
 * binding, so the page state lives in the form rather than on the server.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.Services;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    public class NetworkingModel : PageModelWithAuthID
    {
        private readonly IStorageNetworkService _storageNetworkService;
        private readonly ILogger<NetworkingModel> _logger;


        public NetworkingModel(IStorageNetworkService storageNetworkService, ILogger<NetworkingModel> logger)
        {
            _storageNetworkService = storageNetworkService;
            _logger = logger;
        }

        [BindProperty()]
        public NetworkConfig NetworkConfig { get; set; }

        [BindProperty()]
        public bool ReadMode { get; set; }

        [BindProperty()]
        public bool SaveClicked { get; set; }


        public void OnGet()
        {
            using (_logger.LogBeginScope(nameof(OnGet)))
            {
                NetworkConfig = _storageNetworkService.GetModel();
                // Every visit starts in read mode, with no save pending.
                ReadMode = true;
                SaveClicked = false;
            }
        }
        public void OnPost()
        {
            // Posts without SaveClicked change nothing and show the bound values again.
            if (SaveClicked)
            {
                SaveClicked = false;
                if (!ReadMode)
                {
                    var result = _storageNetworkService.SaveProxyData(NetworkConfig);
                    if (!result)
                    {
                        // On failure the handler returns before flipping ReadMode, so the user
                        // stays in edit mode with the values they entered and the service's
                        // message, or a generic message when the service gives none.
                        ModelState.AddModelError(string.Empty, result.FailureMessage ?? "Invalid Proxy Configuration.");
                        return;
                    }
                    else
                    {
                        // Reloads from the service so the read view shows what was actually
                        // stored.
                        NetworkConfig = _storageNetworkService.GetModel();
                    }
                    
                }

                // Trace: ReadMode true becomes false, which opens editing; after a successful
                // save, false becomes true again.
                ReadMode = !ReadMode;
            }
            
        }

    }
}
