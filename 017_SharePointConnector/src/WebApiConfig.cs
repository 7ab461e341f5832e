/*
 * Sets up the Web API pipeline. It maps a single catch-all route and serves JSON only, with OData,
 * enum-as-string and UTC date converters. It also installs OData controller and action selectors,
 * two global exception filters and ConnectorRootHandler. Because every URL matches the route,
 * choosing the controller and action is left to the custom selectors.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeldaRix.Api.Models;
using SharePointConnector.OData;
using MeldaRix.Libraries;

namespace SharePointConnector
{
    /// <summary>
    /// Web Api configuration class
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// Register Web Api configuration
        /// </summary>
        /// <param name="config">Http configuration</param>
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{*pathInfo}"
            );

			// JSON Converters
			JsonMediaTypeFormatter jsonFormatter = config.Formatters.JsonFormatter;

            // With Replace, deserialization builds new objects and collections instead of filling
            // ones already created by constructors.
            jsonFormatter.SerializerSettings.ObjectCreationHandling = ObjectCreationHandling.Replace;
            jsonFormatter.SerializerSettings.Converters.Add(new ODataConverter());
            // Unknown JSON members are skipped instead of failing the request.
            jsonFormatter.SerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
            // Null properties are left out of serialized responses.
            jsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            jsonFormatter.SerializerSettings.Converters.Add(new StringEnumConverter());
            // Parsed dates are adjusted to UTC, so 10:00+02:00 is read as 08:00 UTC.
            jsonFormatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter
            {
                DateTimeStyles = System.Globalization.DateTimeStyles.AdjustToUniversal
            });

            // Remove Xml Serializer
            config.Formatters.Remove(config.Formatters.XmlFormatter);

            // Controller Filter
            config.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerSelector), new ODataControllerSelector(config));

            // Action Filter
            config.Services.Replace(typeof(System.Web.Http.Controllers.IHttpActionSelector), new ODataActionSelector(config));

            // Exception Filter
            config.Filters.Add(new ODataExceptionFilterAttribute());

            // Root Handler
            config.MessageHandlers.Add(new ConnectorRootHandler());

            // Registered after ODataExceptionFilterAttribute as a second global exception filter.
            config.Filters.Add(new SharePointExceptionLogFilterAttribute());
        }
    }
}
