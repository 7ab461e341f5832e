using System.Collections.Generic;
using System.Web.Http;

namespace DocumentumConnector.Controllers
{
    /// <summary>
    /// The Users entity set, there only as the way to a user's favorites: Users(id)/Favorites goes to
    /// FavoritesController.CreateByUser.
    /// </summary>
    [CustomAuthorize]
    [SetSessionCookie]
    public class UsersController : ApiController
    {
        /// <summary>
        /// Maps the Favorites navigation property to the Favorites entity set.
        /// </summary>
        public static IDictionary<string, string> GetNavigationProperties()
        {
            return new Dictionary<string, string>
            {
                { "Favorites", "Favorites" }
            };
        }
    }
}
