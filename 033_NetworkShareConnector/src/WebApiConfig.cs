using System.Globalization;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using MeldaRix.Api.Models;
using MeldaRix.Api.Web.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NetworkShareConnector
{
	/// <summary>
	/// Web API setup: every path goes to one catch-all route and is dispatched OData-style
	/// (/cifs/v3/Items(id)/Children -> ItemsController.GetChildren), as the controllers' GetNavigationProperties/GetTypeCasts expect.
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

			// The controllers are this site's own: looking only here keeps Web API from loading every type of every bin
			// assembly (under Mono some of the cloud SDK's types fail to load).
			config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(t =>
				t.Assembly == typeof(WebApiConfig).Assembly && t.IsClass && t.IsPublic && !t.IsAbstract
				&& t.Name.EndsWith("Controller") && typeof(IHttpController).IsAssignableFrom(t)));
			config.Services.Replace(typeof(IHttpControllerSelector), new ODataControllerSelector(config));
			config.Services.Replace(typeof(IHttpActionSelector), new ODataActionSelector(config));
			config.Filters.Add(new ODataExceptionFilterAttribute());
			config.MessageHandlers.Add(new ConnectorRootHandler());
			config.Filters.Add(new NetworkShareExceptionLogFilterAttribute());
		}
	}
}
