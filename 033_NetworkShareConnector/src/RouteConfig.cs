using System.Web.Mvc;
using System.Web.Routing;

namespace NetworkShareConnector
{
	/// <summary>
	/// MVC route for the site's home page (HomeController); .aspx pages and the Web API catch-all are not MVC.
	/// </summary>
	public class RouteConfig
	{
		public static void RegisterRoutes(RouteCollection routes)
		{
			routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
			routes.IgnoreRoute("{resource}.aspx/{*pathInfo}");

			routes.MapRoute(
				name: "Default",
				url: "",
				defaults: new { controller = "Home", action = "Index" }
			);
		}
	}
}
