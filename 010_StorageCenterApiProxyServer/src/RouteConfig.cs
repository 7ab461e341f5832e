/*
 * Registers the MVC fallback route, which maps controller/action/id URLs with Home and Index as
 * defaults, after excluding .axd handler requests.
 */
using System.Web.Mvc;
using System.Web.Routing;

namespace StorageCenter.Api.Proxy.Server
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
