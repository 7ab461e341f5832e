/*
 * Shows and edits proxy settings through IStorageNetworkService. The page switches between read
 * and edit mode. A Save click in read mode switches to edit. A Save click in edit mode saves,
 * reloads the stored settings and switches back. Each successful change is logged with the user
 * name and redacted before and after snapshots.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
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

        /// <summary>
        /// ReadMode and SaveClicked are posted back with the form, so the current mode carries
        /// across requests.
        /// </summary>
        [BindProperty]
        public NetworkConfig NetworkConfig { get; set; }

        [BindProperty]
        public bool ReadMode { get; set; }

        [BindProperty]
        public bool SaveClicked { get; set; }

        public void OnGet()
		{
            using (_logger.LogBeginScope(nameof(OnGet)))
            {
                NetworkConfig = _storageNetworkService.GetModel();
                ReadMode = true;
                SaveClicked = false;
            }
		}

		public void OnPost()
		{
			// Posts without SaveClicked change nothing and re-render the bound values. Example:
			// after a GET (ReadMode true), a Save click only flips to edit mode. The next Save
			// click arrives with ReadMode false, saves, and flips back to read mode.
			if (SaveClicked)
			{
				SaveClicked = false;

				if (!ReadMode)
				{
                    var actor = User.Identity?.Name;
                    // Changes are refused without a named user, so every audit entry has an actor.
                    if (string.IsNullOrWhiteSpace(actor))
                    {
                        _logger.LogError("Proxy configuration update rejected because the authenticated user identity has no name.");
                        ModelState.AddModelError(string.Empty, "Unable to identify the authenticated user. Proxy configuration was not changed.");
                        return;
                    }

                    // The before snapshot is taken from the service prior to saving.
                    NetworkConfig beforeConfiguration = _storageNetworkService.GetModel();
					MeldaRix.StorageCenter.Common.Utilities.CallResult callResult = _storageNetworkService.SaveProxyData(NetworkConfig);
					// A failed save returns before the toggle below, so the page stays in edit
					// mode with the posted values.
					if (!callResult)
					{
						ModelState.AddModelError(string.Empty, callResult.FailureMessage ?? "Invalid Proxy Configuration.");
						return;
					}

					// Reloading shows what the service stored rather than the posted form.
					NetworkConfig = _storageNetworkService.GetModel();
                    _logger.LogInformation(
                        "ConfigServiceProxyConfigurationChanged Actor={Actor} ChangedAtUtc={ChangedAtUtc} Before={BeforeConfiguration} After={AfterConfiguration}",
                        actor,
                        DateTimeOffset.UtcNow,
                        ToAuditSnapshot(beforeConfiguration),
                        ToAuditSnapshot(NetworkConfig));
				}

				ReadMode = !ReadMode;
			}
		}

        /// <summary>
        /// Flags, port and auth mode name are logged as they are. Text fields pass through Redact.
        /// The password and discovery settings are left out.
        /// </summary>
        private static object ToAuditSnapshot(NetworkConfig config)
        {
            return new
            {
                config.IsProxyEnabled,
                ProxyAddress = Redact(config.ProxyAddress),
                config.ProxyPort,
                ProxyAuthMode = config.ProxyAuthMode.ToString(),
                ProxyBypassAddress = Redact(config.ProxyBypassAddress),
                config.IsProxyBypassLocalEnabled,
                ProxyUserName = Redact(config.ProxyUserName),
                ProxyDomain = Redact(config.ProxyDomain)
            };
        }

        /// <summary>
        /// Reveals only whether a value is set. Null or empty gives "not configured", and anything
        /// else, even whitespace, gives "[redacted]".
        /// </summary>
        private static string Redact(string value)
        {
            return string.IsNullOrEmpty(value) ? "not configured" : "[redacted]";
        }
    }
}
