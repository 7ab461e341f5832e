/*
 * Runs once at application start: registers MVC areas, the Web API configuration, global MVC
 * filters and MVC routes, then appends a CORS message handler to the Web API pipeline.
 */
using MeldaRix.Api.Web.Common.MessageHandlers;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace MeldaRix.Storage.Wopi
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());
        }
    }
}
