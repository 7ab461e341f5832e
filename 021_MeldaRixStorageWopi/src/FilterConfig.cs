/*
 * Adds the MVC HandleErrorAttribute globally so exceptions from MVC actions go to the standard
 * error handling.
 */
using System.Web;
using System.Web.Mvc;

namespace MeldaRix.Storage.Wopi
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
