using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using SharePointConnector.MessageHandlers;
using MeldaRix.Libraries.Logging;
using SharePointConnector.Util;

namespace SharePointConnector
{
	/// <summary>
	/// Uses web api to handle restful odata calls.
	/// </summary>
	public class WebApiApplication : System.Web.HttpApplication
	{
		/// <summary>
		/// Setup the web api to handle incoming requests
		/// </summary>
		protected void Application_Start()
		{
			// Logging is set up first so that the loggers created during registration write to the
			// configured path.
			SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
			{
				EnableExtendedLogging = Configuration.EnableExtendedLogging,
				LogFilesPath = Configuration.LogFile
			});

			// Must run before routes are registered so that area routes come before the Default
			// route.
			AreaRegistration.RegisterAllAreas();

			// register custom json formatter configuration
			WebApiConfig.Register(GlobalConfiguration.Configuration);

			FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
			RouteConfig.RegisterRoutes(RouteTable.Routes);

			// add support for CORS access to protocol api so that it can be called from a browser (required for cloud storage web app)
			GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());

			// Web API support for tunneling custom HTTP methods
			GlobalConfiguration.Configuration.MessageHandlers.Add(new MethodOverrideHandler());
		}
	}
}
