/*
 * Loads and saves the storage zone configuration through IStorageConfigService. OnGet builds
 * ViewModel from the service and turns particular exception messages into either a redirect to
 * UpdatePassphrase or a failed-config view. OnPost refills lists that came back empty and runs the
 * connection tests the form asked for. It saves only in the SubmitCreate or SubmitEdit state.
 * Bucket and container lists live in IMemoryCache, keyed by the entered access key, so they
 * survive later posts that skip the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using MeldaRix.StorageCenter.Web.Configuration.Services;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    [Authorize]
    public class AdminModel : PageModelWithAuthID
    {
        private readonly ILogger<AdminModel> _logger;
        private readonly IStorageConfigService _configService;
        private readonly IMemoryCache _cache;

        /// <summary>
        /// Only the logger, config service and cache are kept. A null cache throws
        /// ArgumentNullException. ViewModel starts as an empty instance until binding or OnGet
        /// replaces it.
        /// </summary>
        public AdminModel(
                MeldaRix.Libraries.StorageCenter.V3APIUtils.IAccountsService accountsService,
                ILogger<AdminModel> logger,
                IStorageConfigService configService,
                IUpdatePassphraseService updatePassphraseService,
                IMemoryCache cache)
        {
            _logger = logger;
            _configService = configService;
            ViewModel = new MeldaRixDataViewModel();
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// Binds on GET as well as POST, so OnPost receives the whole posted form in this object.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public MeldaRixDataViewModel ViewModel { get; set; }

        public async Task<IActionResult> OnGet()
        {

            try
            {
                // Drops any binding errors from the GET so the freshly loaded ViewModel is shown
                // as it is.
                ModelState.Clear();

                ViewModel = await _configService.GetViewModel(); // if error first time this throws an exception to send user to update passphrase page

                // Reading TempData marks the message set by OnPost as read, so it appears only on
                // the first GET after a save.
                ViewData.Add("ConfigSuccess", TempData["ConfigSuccess"]);
            }

            catch (Exception ex)
            {
                _logger.LogError(ex, "Page_Load Exception");

                // Exceptions are told apart only by their exact message text. Changing these
                // strings in the service changes which branch runs.
                if (ex.Message == "UpdatePassphrase")
                {
                    return RedirectToPage("UpdatePassphrase");
                }

                // if problem getting ZoneConfig.cfg from Config Service server, show error message
                else if (ex.Message == "Failed to get StorageZones Controller configuration from Configuration Service website")
                {
                    ViewModel = await _configService.GetFailedConfigViewModel(ModelState);
                    return Page();
                }

                // Any other exception falls back to a basic view model in the
                // ConfigurationLoadFailed state, with a general error message.
                ModelState.AddModelError(string.Empty, "Configuration files are invalid. Please check your configuration files.");
                ViewModel = _configService.GetBasicViewModel(new MeldaRixDataViewModel());
                ViewModel.State = StorageCenterState.ConfigurationLoadFailed;
            }

            return Page();
        }

        public async Task<IActionResult> OnPost()
        {
            // Lists that arrive empty from the form are rebuilt only when the view needs them:
            // provider types when zones hold the data, zones for a Secondary center.
            if (ViewModel.Config.ZoneConfig.EnableStorageZonesForMeldaRixData && ViewModel.StorageProviderTypeList.Count == 0)
            {
                _configService.SetStorageProviderTypeList(ViewModel);
            }

            if (ViewModel.StorageCenterType == StorageCenterType.Secondary && ViewModel.ZoneList.Count == 0)
            {
                _configService.SetAvailableZoneList(ViewModel);
            }

            _configService.SetViewModelTitles(ViewModel);

            CheckDLPService();
            CheckAntivirusService();
            CheckAmazonService();
            CheckAzureService();
            CheckConnectors();

            // Only the submit states save. After a valid save, TempData carries the message across
            // the redirect to Admin.
            if (ViewModel.State == StorageCenterState.SubmitCreate || ViewModel.State == StorageCenterState.SubmitEdit)
            {
                await _configService.SaveStorageCenter(ViewModel, ModelState);

                if (ModelState.IsValid)
                {
                    TempData["ConfigSuccess"] = "StorageZone has been configured successfully!";
                    return RedirectToPage("Admin");
                }
            }
            else
            {
                // Intermediate posts, such as connection tests, clear ModelState, including
                // entries the checks above added, and re-render the page.
                ModelState.Clear();
            }

            return Page();
        }

        /// <summary>
        /// Tests Azure only when it is the selected provider and a test was requested, then clears
        /// DoRequest so the next post does not repeat it. Example: a test with AccessKey K returns
        /// containers a and b, which are cached under K. A later post arrives with an empty list
        /// and DoRequest false, so a and b are read back from the cache under K.
        /// </summary>
        private void CheckAzureService()
        {
            ZoneConfiguration zoneConfig = ViewModel.Config.ZoneConfig;
            AzureConfig azureConfig = zoneConfig.StorageRepositoryConfig.AzureConfig;

            if (zoneConfig.SelectedStorageProviderType == StorageProviderType.Azure && azureConfig.Request.DoRequest)
            {
                _configService.ValidateAzureRequest(ViewModel, ModelState);
                azureConfig.Request.DoRequest = false;

                // A null AccessKey maps to the empty-string cache key. An empty result is not
                // cached.
                if (ViewModel.AzureContainerList.Any())
                {
                    _cache.Set(azureConfig.AccessKey ?? "", ViewModel.AzureContainerList); // cache containers for AccessKey
                }
            }
            else if (!ViewModel.AzureContainerList.Any())
            {
                // these are the containers in the cache for this AccessKey
                ViewModel.AzureContainerList = _cache.Get<List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>>(azureConfig.AccessKey ?? "") ?? new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();

                // With nothing cached but a saved ContainerName, a one-item list holding that name
                // keeps the current selection visible.
                if (!ViewModel.AzureContainerList.Any() && !string.IsNullOrEmpty(azureConfig.ContainerName))
                {
                    ViewModel.AzureContainerList.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(azureConfig.ContainerName, azureConfig.ContainerName));
                }
            }
        }

        /// <summary>
        /// Follows the same flow as CheckAzureService for S3: test only when selected and
        /// requested, reset DoRequest, cache buckets under S3AccessKey, and otherwise fall back to
        /// the cache or the saved BucketName.
        /// </summary>
        private void CheckAmazonService()
        {
            ZoneConfiguration zoneConfig = ViewModel.Config.ZoneConfig;
            AmazonConfig amazonConfig = zoneConfig.StorageRepositoryConfig.AmazonConfig;

            if (zoneConfig.SelectedStorageProviderType == StorageProviderType.AmazonS3 && amazonConfig.Request.DoRequest)
            {
                _configService.ValidateAmazonRequest(ViewModel, ModelState);
                amazonConfig.Request.DoRequest = false;

                if (ViewModel.AmazonBucketList.Any())
                {
                    _cache.Set(amazonConfig.S3AccessKey ?? "", ViewModel.AmazonBucketList); // cache buckets for AccessKey
                }
            }
            else if (!ViewModel.AmazonBucketList.Any())
            {
                // these are the buckets in the cache for this AccessKey
                ViewModel.AmazonBucketList = _cache.Get<List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>>(amazonConfig.S3AccessKey ?? "") ?? new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();

                if (!ViewModel.AmazonBucketList.Any() && !string.IsNullOrEmpty(amazonConfig.BucketName))
                {
                    ViewModel.AmazonBucketList.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(amazonConfig.BucketName, amazonConfig.BucketName));
                }
            }
        }

        /// <summary>
        /// Runs the antivirus test only when the service is enabled and a test was requested, then
        /// clears the request flag.
        /// </summary>
        private void CheckAntivirusService()
        {
            if (ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.IsEnabled && ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.DoRequest)
            {
                _configService.ValidateAntivirusRequest(ViewModel);
                ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.DoRequest = false;
            }
        }

        /// <summary>
        /// Works like CheckAntivirusService, with the same enable-and-request condition and flag
        /// reset, for the DLP service.
        /// </summary>
        private void CheckDLPService()
        {
            if (ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.IsEnabled && ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.DoRequest)
            {
                _configService.ValidateDLPRequest(ViewModel);
                ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.DoRequest = false;
            }
        }

        /// <summary>
        /// Outside the submit states, enabling the CIFS or SP connector sets AllowedPaths to "*",
        /// but only when it is null. An empty string is kept.
        /// </summary>
        private void CheckConnectors()
        {
            if (ViewModel.State != StorageCenterState.SubmitEdit && ViewModel.State != StorageCenterState.SubmitCreate)
            {
                if (ViewModel.Config.ZoneConfig.IsCIFSConnectorEnabled || ViewModel.Config.ZoneConfig.IsSPConnectorEnabled)
                {
                    if (ViewModel.Config.ZoneConfig.AllowedPaths == null)
                    {
                        ViewModel.Config.ZoneConfig.AllowedPaths = "*";
                    }
                }
            }
        }
    }
}
