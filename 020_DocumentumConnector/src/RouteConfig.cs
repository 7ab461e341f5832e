using System.Web.Mvc;
using System.Web.Routing;

namespace DocumentumConnector
{
    /// <summary>
    /// The MVC route of the site's home page (HomeController.Index); Web API's catch-all route is registered first.
    /// </summary>
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("{resource}.aspx/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
