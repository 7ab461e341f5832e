/*
 * Signs the user out of the "Cookies" scheme used at login, then sends them to the Admin page,
 * which is marked [Authorize].
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace MeldaRix.StorageCenter.Web.Configuration.Pages
{
    public class LogOutModel : PageModel
    {
        public async Task<IActionResult> OnGet()
        {
            await HttpContext.SignOutAsync("Cookies");
            return RedirectToPage("./Admin");
        }
    }
}
