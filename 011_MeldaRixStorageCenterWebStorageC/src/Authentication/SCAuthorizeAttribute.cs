using Microsoft.AspNetCore.Authorization;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Authentication
{
    /// <summary>
    /// Requires the request to pass the named storage center scheme ("ZoneHash", "Maintenance",
    /// "NetScaler" or "RetrieveSC2SC"), each served by SCAuthHandler.
    /// </summary>
    public class SCAuthorizeAttribute : AuthorizeAttribute
    {
        public SCAuthorizeAttribute(string scheme)
        {
            AuthenticationSchemes = scheme;
        }
    }
}
