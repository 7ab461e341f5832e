/*
 * Restores the caller's identity from a principal cached under a cookie value, then hands the
 * decision to the standard Web API authorize check. The cookie value is the cache key. When the
 * cookie is blank, the cache entry is missing, or the entry is not a SessionCookieAttribute,
 * nothing is changed. The base check then sees whatever principal was already in place.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using MeldaRix.Api.Models;
using MeldaRix.Api.Web.Common.MessageHandlers;

namespace StorageCenter.Api.Proxy.Server
{
    public class CustomAuthorize : AuthorizeAttribute
    {
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CustomAuthorize));
        public override Task OnAuthorizationAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
        {
            try
            {
                HttpCookie psauthCookie = HttpContext.Current.Request.Cookies["ProxyService_AuthId"];
                if (psauthCookie != null && !string.IsNullOrWhiteSpace(psauthCookie.Value))
                {
                    string key = psauthCookie.Value;
                    if (HttpContext.Current.Cache[key] != null)
                    {
                        SessionCookieAttribute cookieAtt = HttpContext.Current.Cache[key] as SessionCookieAttribute;
                        if (cookieAtt != null)
                        {
                            IPrincipal userPrincipal = cookieAtt.Principal;

                            // Both the HTTP context user and the thread principal are set, so code
                            // reading either one sees the cached identity.
                            HttpContext.Current.User = userPrincipal;
                            Thread.CurrentPrincipal = userPrincipal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("OnAuthorizationAsync() exception: {0}", ex);
                // Any failure while reading the cookie or the cache is logged and becomes a 403
                // error carrying the original message. The base check is not reached in that case.
                throw new ODataException(HttpStatusCode.Forbidden, "Unauthorized. " + ex.Message);
            }

            return base.OnAuthorizationAsync(actionContext, cancellationToken);
        }
    }
}
