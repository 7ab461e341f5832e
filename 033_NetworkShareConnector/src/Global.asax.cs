using System.IO;
using System.Web.Http;
using System.Web.Routing;
using MeldaRix.Api.Web.Common.MessageHandlers;

namespace NetworkShareConnector
{
	/// <summary>
	/// Sets up logging (log4net.config beside Web.config), the home page route, and the Web API pipeline with CORS
	/// and method-override support.
	/// </summary>
	public class WebApiApplication : System.Web.HttpApplication
	{
		protected void Application_Start()
		{
			log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Server.MapPath("~/log4net.config")));

			RouteConfig.RegisterRoutes(RouteTable.Routes);
			GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());
			GlobalConfiguration.Configuration.MessageHandlers.Add(new MethodOverrideHandler());
			GlobalConfiguration.Configure(WebApiConfig.Register);
		}
	}
}
