/*
 * Page for entering a secondary storage zone controller's passphrase; AdminModel redirects here
 * when loading fails with the "UpdatePassphrase" message. OnGet hides the form on a primary config
 * server. OnPost checks the new passphrase, stores it through SavePassphraseToRegistry, and
 * redirects to Admin once both calls succeed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Extensions;
using System.ComponentModel.DataAnnotations;
using MeldaRix.StorageCenter.Web.Configuration.ViewModels;
using MeldaRix.StorageCenter.Web.Configuration.Services;
using MeldaRix.StorageCenter.Web.Configuration.Models;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    [Authorize]
    public class UpdatePassphraseModel : PageModelWithAuthID
    {
        private readonly ILogger<UpdatePassphraseModel> _logger;
        private readonly IUpdatePassphraseService _updatePassphraseService;

        public UpdatePassphraseModel(ILogger<UpdatePassphraseModel> logger, IUpdatePassphraseService updatePassphraseService)
        {
            _logger = logger;
            _updatePassphraseService = updatePassphraseService;
        }

        /// <summary>
        /// These properties also bind on GET, so their values can come from the query string.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string Title { get; set; }

        [BindProperty(SupportsGet = true)]
        public string Description { get; set; }

        [BindProperty(SupportsGet = true), DataType(DataType.Password)]
        public string NewPassphrase { get; set; }

        [BindProperty(SupportsGet = true)]
        public string HeaderTitle { get; set; }

        [BindProperty(SupportsGet = true)]
        public bool? HideContent { get; set; }

        public void OnGet()
        {
            using (_logger.LogBeginScope(nameof(OnGet)))
            {

                Title = "Update Passphrase";

                // On a primary server the error is attached to the NewPassphrase field and
                // HideContent is set, while Title is still filled in.
                if (_updatePassphraseService.IsPrimaryConfigServer())
                {
                    ModelState.AddModelError(nameof(NewPassphrase), "This page is only available in secondary Storage Zone Controllers.");
                    HideContent = true;
                }

                _logger.LogDebug("UpdatePassphrase Exit");
            }
        }

        public IActionResult OnPost()
        {
            using (_logger.LogBeginScope(nameof(OnPost)))
            {
                BaseActionResult checkResult = _updatePassphraseService.CheckNewPassphrase(NewPassphrase);

                // return validation message
                if (!checkResult.IsSuccess)
                {
                    // An InvalidStorageCenterSecret result re-renders the page without adding its
                    // message. Other failures show the service message under the passphrase field.
                    if (checkResult.ErrorCode == ErrorCodes.InvalidStorageCenterSecret)
                    {
                        return Page();
                    }
                    else
                    {
                        ModelState.AddModelError(nameof(NewPassphrase), checkResult.Message);
                        return Page();
                    }
                }

                // Saving runs only after the check passed. A failed save re-renders with the
                // service message and no redirect.
                BaseActionResult saveResult = _updatePassphraseService.SavePassphraseToRegistry(NewPassphrase);

                // return validation message if any
                if (!saveResult.IsSuccess)
                {                    
                    ModelState.AddModelError(nameof(NewPassphrase), saveResult.Message);
                    return Page();
                }

                _logger.LogDebug("UpdatePassphrase POST Exit");

                if (NewPassphrase != null)
                {
                    Description = "The passphrase for this Zone has changed. Please enter the new passphrase:";
                }

                // Redirecting makes Admin's OnGet load the configuration again.
                return RedirectToPage("Admin");
            }
        }
    }
}
