/*
 * Configures Web API so every request path goes to the OData controller and action selectors and
 * responses are JSON only. ConnectorRootHandler and the OData exception and logging filters are
 * added for every request.
 */
using System.Globalization;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using SharePointConnector.OData;
using MeldaRix.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.V6Compatibility;

namespace SharePointConnector
{
	public static class WebApiConfig
	{
		public static void Register(HttpConfiguration config)
		{
			// Web API routes
			config.Routes.MapHttpRoute(
				name: "DefaultApi",
				routeTemplate: "{*pathInfo}");

			// Making the web API serializer to pass OData objects which is expected
			var formatter = config.Formatters.JsonFormatter;
			// With Replace, deserialization builds new collection and object values instead of
			// filling ones the constructor already created.
			formatter.SerializerSettings.ObjectCreationHandling = ObjectCreationHandling.Replace;
			formatter.SerializerSettings.Converters.Add(new ODataConverter());
			formatter.SerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
			formatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
			formatter.SerializerSettings.Converters.Add(new StringEnumConverter());
			// Dates are read and written as ISO 8601 and adjusted to UTC.
			formatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter()
			{
				DateTimeStyles = DateTimeStyles.AdjustToUniversal,
			});
			config.Formatters.Remove(config.Formatters.XmlFormatter);  // force entire app to just use JSON

			// The catch-all route carries no controller or action values, so these replacement
			// selectors choose both.
			config.Services.Replace(typeof(IHttpControllerSelector), new ODataControllerSelector(config));
			config.Services.Replace(typeof(System.Web.Http.Controllers.IHttpActionSelector), new ODataActionSelector(config));
			config.Filters.Add(new ODataExceptionFilterAttribute());
			config.MessageHandlers.Add(new ConnectorRootHandler());
			config.Filters.Add(new SharePointExceptionLogFilterAttribute());
		}
	}
}
