using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Libraries.Logging;
using DocumentumConnector.Util;

namespace DocumentumConnector
{
    /// <summary>
    /// The Documentum connector site: Web API for the OData calls, MVC for the home page.
    /// </summary>
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            // Logging first, so that everything after it can log (to <logs>/documentum-<date>.log unless Web.config sets logFile).
            SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration
            {
                EnableExtendedLogging = Configuration.EnableExtendedLogging,
                LogFilesPath = Configuration.LogFile
            });

            WebApiConfig.Register(GlobalConfiguration.Configuration);
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            // CORS for calls from the cloud web app, and tunnelled HTTP methods (X-Http-Method-Override).
            GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());
            GlobalConfiguration.Configuration.MessageHandlers.Add(new MethodOverrideHandler());
            GlobalConfiguration.Configuration.EnsureInitialized();
        }
    }
}
