/*
 * OnGet prefills the account URL. OnPostAsync checks the credentials through ILoginService and, on
 * success, issues a cookie holding the user name and an AuthID claim. Login returning an empty
 * string means success, and any other string is shown as a model error.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Models;
using System.Security.Claims;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    public class LoginModel : PageModel
    {
        private readonly ILoginService _loginService;

        public LoginModel(ILoginService loginService)
        {
            _loginService = loginService;
        }

        [BindProperty(SupportsGet = true)]
        public string UserName { get; set; }

        [BindProperty(SupportsGet = true)]
        public string Password { get; set; }

        [BindProperty(SupportsGet = true)]
        public string AccountUrl { get; set; }

        [BindProperty(SupportsGet = true)]
        public bool AccountUrlDisabled { get; set; }

        public void OnGet()
        {
            SetDefaults();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Missing form fields become empty strings, so Login never receives null here.
            string accountUrl = AccountUrl ?? string.Empty;
            string userName = UserName ?? string.Empty;
            string password = Password ?? string.Empty;

            string errorMessage = _loginService.Login(accountUrl, userName, password);

            if (string.IsNullOrEmpty(errorMessage))
            {
                // OnPremise.authID is read right after Login, so the claim holds its value at that
                // moment. PageModelWithAuthID restores it from this claim on later requests.
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userName),
                    new Claim("AuthID", OnPremise.authID)
                };

                // A non-empty authentication type makes the identity count as authenticated, which
                // PageModelWithAuthID checks.
                var userIdentity = new ClaimsIdentity(claims, "Login");
                await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(userIdentity));

                return RedirectToPage("Admin");
            }

            ModelState.AddModelError(string.Empty, errorMessage);

            return Page();
        }

        private void SetDefaults()
        {
            AccountUrl = _loginService.GetMeldaRixUrl();
            // The URL field is locked only when the service returned a URL. After a failed post
            // this flag keeps its posted value, because SetDefaults is not run again.
            AccountUrlDisabled = !string.IsNullOrEmpty(AccountUrl);
        }
    }
}
