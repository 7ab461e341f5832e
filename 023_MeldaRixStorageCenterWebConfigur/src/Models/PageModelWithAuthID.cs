/*
 * Base page that copies the signed-in user's "AuthID" claim into OnPremise.authID before every
 * handler of the pages that derive from it. LoginModel puts this claim into the auth cookie, so
 * each request restores the value from its own cookie.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class PageModelWithAuthID: PageModel
    {
        public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
        {
            base.OnPageHandlerExecuting(context);

            // An anonymous user, or a missing or empty claim, leaves whatever value
            // OnPremise.authID already holds.
            if (User.Identity?.IsAuthenticated == true)
            {
                string? authID = User.FindFirst("AuthID")?.Value;
                if (!string.IsNullOrEmpty(authID))
                {
                    OnPremise.authID = authID;
                }
            }
        }
    }
}
