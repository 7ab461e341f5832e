/*
 * Declares no actions; it only publishes the users' navigation properties, mapping Favorites to
 * the Favorites entity set in a dictionary built anew on each call.
 */
using System.Collections.Generic;
using System.Web.Http;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(false)]
    public class UsersController : ApiController
    {
        public static IDictionary<string, string> GetNavigationProperties()
        {
            IDictionary<string, string> properties = new Dictionary<string, string>()
            {
                { "Favorites", "Favorites" }
            };

            return properties;
        }
    }
}
