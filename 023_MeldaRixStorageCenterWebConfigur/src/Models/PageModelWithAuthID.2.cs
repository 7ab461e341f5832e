/*
 * Base page model that, before each handler runs, copies the signed-in user's AuthID claim into
 * the static OnPremise.authID, so that library calls made by the handler use it.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using MeldaRix.Libraries.StorageCenter;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class PageModelWithAuthID : PageModel
    {
        public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
        {
            base.OnPageHandlerExecuting(context);

            // Anonymous requests, and claims that are missing or empty, leave OnPremise.authID
            // unchanged.
            if (User.Identity?.IsAuthenticated ?? false)
            {
                var authIDClaim = User.FindFirst("AuthID")?.Value;

                if (!string.IsNullOrEmpty(authIDClaim))
                    OnPremise.authID = authIDClaim;
            }
        }
    }
}
