using System.Globalization;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using MeldaRix.Api.Models;
using MeldaRix.Api.Web.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DocumentumConnector
{
    /// <summary>
    /// Web API setup: every path goes to the OData controller/action selectors (/documentum/v3/Items(id)/Children,
    /// ...), answers are OData JSON, errors OData error bodies.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{*pathInfo}");

            var formatter = config.Formatters.JsonFormatter;
            formatter.SerializerSettings.ObjectCreationHandling = ObjectCreationHandling.Replace;
            formatter.SerializerSettings.Converters.Add(new ODataConverter());
            formatter.SerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
            formatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            formatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            formatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter()
            {
                DateTimeStyles = DateTimeStyles.AdjustToUniversal,
            });
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            config.Services.Replace(typeof(IHttpControllerSelector), new ODataControllerSelector(config));
            config.Services.Replace(typeof(IHttpActionSelector), new ODataActionSelector(config));
            config.Filters.Add(new ODataExceptionFilterAttribute());
            // Registered before the CORS and method-override handlers added in Application_Start.
            config.MessageHandlers.Add(new ConnectorRootHandler());
            // An ODataException thrown while the controller or action is selected (a path naming nothing) answers 404.
            config.MessageHandlers.Add(new ODataExceptionHandler());
        }
    }
}
