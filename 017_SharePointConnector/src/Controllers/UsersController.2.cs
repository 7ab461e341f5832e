/*
 * Offers no actions and only reports one navigation property for users.
 */
using System.Web.Http;

namespace SharePointConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class UsersController : ApiController
    {
        /// <summary>
        /// Builds a new dictionary on each call, so a caller that changes it does not affect later
        /// calls.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, string> GetNavigationProperties()
        {
            var properties = new System.Collections.Generic.Dictionary<string, string>
            {
                {"Favorites", "Favorites"}
            };
            return properties;
        }
    }
}
