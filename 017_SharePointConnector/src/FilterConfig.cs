using System.Web;
using System.Web.Mvc;

namespace SharePointConnector
{
    /// <summary>
    /// Web Api Filter Config
    /// </summary>
    public class FilterConfig
    {
        /// <summary>
        /// Global Filters
        /// </summary>
        /// <param name="filters">Filters</param>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Applies to MVC controllers only; Web API errors go through the filters registered in
            // WebApiConfig.
            filters.Add(new HandleErrorAttribute());
        }
    }
}
