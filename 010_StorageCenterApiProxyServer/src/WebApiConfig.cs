using System.Globalization;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeldaRix.Api.Web.Common.MessageHandlers;

namespace StorageCenter.Api.Proxy.Server
{
    /// <summary>
    /// Web API setup: error handling, route table and JSON serializer settings.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            GlobalConfiguration.Configuration.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Default;

            // Added next to existing loggers, while the single exception handler is replaced.
            config.Services.Add(typeof(IExceptionLogger), new UnhandledExceptionLogger());
            config.Services.Replace(typeof(IExceptionHandler), new ProxyExceptionHandler());

            // all api endpoints which deal with capabilities
            config.Routes.MapHttpRoute(
                name: "CapabilitiesApi",
                routeTemplate: "{version}/Capabilities",
                defaults: new { controller = "Capabilities" });

            // all api endpoints which deal with encryption key for stateless auth
            config.Routes.MapHttpRoute(
                name: "EncryptionApi",
                routeTemplate: "{version}/Encryption",
                defaults: new { controller = "Encryption" });

            // NOTE: the routes are order dependent!
            // the first one to match a request wins

            // first handle POST /Items({parentid})/Folder API endpoint
            config.Routes.MapHttpRoute(
                name: "ApiCreateFolder",
                routeTemplate: "{version}/Items({parentid})/Folder",
                defaults: new { controller = "Proxy" });

            // next all other API endpoints which have an id/value to operate on (skips other Items endpoints)
            config.Routes.MapHttpRoute(
                name: "ApiWithID",
                routeTemplate: "{version}/{ignore}({id})/{*method}",
                defaults: new { id = RouteParameter.Optional, controller = "Proxy", method = RouteParameter.Optional });

            // ensure default API endpoints which do not require an id are captured by proxy
            config.Routes.MapHttpRoute(
                name: "ApiWithoutID",
                routeTemplate: "{version}/{ignore}/{*method}",
                defaults: new { controller = "Proxy", id = RouteParameter.Optional, method = RouteParameter.Optional });

            // Format Json Output
            var jsonFormatter = config.Formatters.JsonFormatter;
            // Replace makes deserialization assign fresh collections instead of appending to ones
            // the constructor created.
            jsonFormatter.SerializerSettings.ObjectCreationHandling = ObjectCreationHandling.Replace;
            jsonFormatter.SerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
            // Null properties are left out of responses instead of written as null.
            jsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;

            // add ability to deserialize enums as strings instead of as numbers
            jsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());

            // ensure output is serialized in UTC timezone (per REST API spec)
            jsonFormatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter()
            {
                DateTimeStyles = DateTimeStyles.AdjustToUniversal
            });

            // With the XML formatter gone, every response is JSON whatever Accept header the
            // client sends.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
        }
    }
}
