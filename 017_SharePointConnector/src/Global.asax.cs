/*
 * Application start-up: sets up logging from Configuration, then registers MVC areas, Web API
 * configuration, MVC global filters and MVC routes. Last, it adds the CORS and HTTP
 * method-override message handlers to the global Web API configuration.
 */
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Libraries.Logging;
using SharePointConnector.Util;

namespace SharePointConnector
{
    /// <summary>
    /// Http request handler class
    /// </summary>
    public class WebApiApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Application start event
        /// </summary>
        protected void Application_Start()
        {
            // Logging is configured before any of the registrations below.
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
            {
                EnableExtendedLogging = Configuration.EnableExtendedLogging,
                LogFilesPath = Configuration.LogFile
            });

            AreaRegistration.RegisterAllAreas();

            // Setup Config files
            WebApiConfig.Register(GlobalConfiguration.Configuration);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            // WebApiConfig.Register has already added ConnectorRootHandler, so the CORS and
            // method-override handlers added next come after it in the MessageHandlers list.
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            // CORS Handler
            GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());
            // HTTP Verb Handler
            GlobalConfiguration.Configuration.MessageHandlers.Add(new MethodOverrideHandler());
        }
    }
}
