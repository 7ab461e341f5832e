/*
 * Maps conventional MVC routes: requests for .axd handlers are ignored, and other paths map to
 * controller/action/id, defaulting to Home/Index with an optional id.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace MeldaRix.Storage.Wopi
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
