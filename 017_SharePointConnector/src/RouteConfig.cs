/*
 * Registers the MVC routes. Requests for .axd handlers are excluded, and other paths map to
 * controller/action/id, with Home and Index as defaults.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace SharePointConnector
{
    /// <summary>
    /// Route Configuration
    /// </summary>
    public class RouteConfig
    {
        /// <summary>
        /// Register Routes
        /// </summary>
        /// <param name="routes">Route collection</param>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // For example, "/" goes to Home.Index and "/Files/List/7" goes to Files.List with id
            // 7; the id may be left out.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
