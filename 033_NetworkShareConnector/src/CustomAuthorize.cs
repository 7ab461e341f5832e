using System.Web.Http;

namespace NetworkShareConnector
{
    /// <summary>
    /// Custom Authorization: the principal saved for the session cookie (the caller's Windows sign-in, cached by
    /// SetSessionCookieAttribute) is restored first, then the usual check refuses unauthenticated callers with 401.
    /// </summary>
    public class CustomAuthorize : AuthorizeAttribute
    {
        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            Util.Auth.SetCurrentPrincipalFromSessionCookie();
            base.OnAuthorization(actionContext);
        }
    }
}
