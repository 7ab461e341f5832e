using System.Linq;
using System.Web.Http;


namespace MeldaRix.Storage.Wopi
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            //remove the XML formatter
            var mediaTypeFormatter = config.Formatters.XmlFormatter.SupportedMediaTypes.FirstOrDefault(t => t.MediaType == "application/xml");
            // With application/xml removed, clients that ask for XML get JSON instead.
            config.Formatters.XmlFormatter.SupportedMediaTypes.Remove(mediaTypeFormatter);

            // exception filter to log unhandled exceptions
            config.Filters.Add(new WopiExceptionLogFilterAttribute());
        }
    }
}
