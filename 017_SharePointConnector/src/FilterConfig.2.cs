/*
 * Registers the MVC HandleErrorAttribute as a global filter at application start.
 */
using System.Web.Mvc;

namespace SharePointConnector
{
	public class FilterConfig
	{
		public static void RegisterGlobalFilters(GlobalFilterCollection filters)
		{
			filters.Add(new HandleErrorAttribute());
		}
	}
}
