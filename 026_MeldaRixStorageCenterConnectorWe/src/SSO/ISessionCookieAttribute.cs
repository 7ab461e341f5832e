using System.Security.Principal;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
    /// <summary>
    /// Sets the session cookie for a signed-in principal, keyed by the zone user id.
    /// </summary>
    public interface ISessionCookieAttribute
    {
        /// <summary>
        /// The .NET MVC 5 implementation of this method is expected to add a cookie with:
        ///     httpC.HttpOnly {set to true}
        ///     httpC.Secure {set to true}
        /// </summary>
        void SetSessionCookieAttribute(IPrincipal principal, string zoneUserId);
    }
}
