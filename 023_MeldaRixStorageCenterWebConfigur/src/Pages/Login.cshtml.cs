/*
 * Cookie-based sign-in and sign-out pages. LoginModel passes the account URL, user name and
 * password to ILoginService. An empty reply means success: it then signs in a cookie principal
 * carrying the user name and the AuthID read from OnPremise.authID, and goes to Admin. Any other
 * reply is shown as a page error. LogOutModel removes the cookie and sends the browser to Admin.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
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

        //passed by login form
        [BindProperty(SupportsGet = true)]
        public string? UserName { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? Password { get; set; }

        //config & view
        [BindProperty(SupportsGet = true)]
        public string? AccountUrl { get; set; }

        [BindProperty(SupportsGet = true)]
        public bool AccountUrlDisabled { get; set; }


        /// <summary>
        /// Fills the account URL from the service before the form is shown.
        /// </summary>
        public void OnGet()
        {
            SetDefaults();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // Null form fields are passed as empty strings, so Login always receives non-null
            // arguments.
            string accounturl = AccountUrl ?? string.Empty;
            string username = UserName ?? string.Empty;
            string password = Password ?? string.Empty;

            string message = _loginService.Login(accounturl, username, password);

            if (string.IsNullOrEmpty(message))
            {

                // The AuthID claim is read from OnPremise.authID after Login returns; on later
                // requests PageModelWithAuthID copies it back into that field.
                List<Claim> claims = new List<Claim>()
                {
                    new Claim(ClaimTypes.Name, username),
                    new Claim("AuthID", OnPremise.authID)
                };
                ClaimsIdentity claimsIdentity = new ClaimsIdentity(claims, "Login");

                // The scheme name must match a registered cookie scheme, and LogOutModel signs out
                // of the same "Cookies" scheme.
                await HttpContext.SignInAsync("Cookies", new ClaimsPrincipal(claimsIdentity));
                return RedirectToPage("Admin");
            }
            else
            {
                //return to login page
                ModelState.AddModelError(string.Empty, message);
                // Shows the login form again with the service's message as a page-level error.
                return Page();
            }

        }

        /// <summary>
        /// When the service already knows the account URL, the field is filled in and disabled.
        /// OnPostAsync does not call this method, so after a failed post AccountUrlDisabled comes
        /// only from the posted form.
        /// </summary>
        private void SetDefaults()
        {
            AccountUrl = _loginService.GetMeldaRixUrl();
            AccountUrlDisabled = !string.IsNullOrEmpty(AccountUrl);
        }

    }

    public class LogOutModel : PageModel
    {
        public async Task<IActionResult> OnGet()
        {
            await HttpContext.SignOutAsync("Cookies");
            // Admin carries [Authorize], so after sign-out this redirect no longer leads straight
            // to the admin content.
            return RedirectToPage("./Admin");
        }
    }
}
