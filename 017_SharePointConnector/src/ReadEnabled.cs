using System.Net;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.Util;

namespace SharePointConnector
{
	/// <summary>
	/// Provides OnActionExecuting override to check if SzC is read enabled.
	/// </summary>
	public class ReadEnabled : ActionFilterAttribute
	{
		/// <summary>
		/// Provides the ability to conditionally apply logic to an action before the action executes.
		/// </summary>
		/// <param name="actionContext">The action context.</param>
		public override void OnActionExecuting(HttpActionContext actionContext)
		{
			const string errorMessage = "StorageZone Connector for SharePoint not enabled.";
			const string errorMessageRead = "StorageZone Connector for SharePoint is not read enabled.";

			// The enabled flag is checked first, so when the connector is off the general message
			// is shown even if reading is also off.
			if (V6Config.Get<SharePointConnectorOptions>().IsEnabled)
			{
				if (V6Config.Get<SharePointConnectorOptions>().IsReadEnabled)
				{
					base.OnActionExecuting(actionContext);
				}
				else
				{
					// Thrown as an ODataException so that CommonExceptionFilter can turn this 403
					// into a 404.
					throw new ODataException(HttpStatusCode.Forbidden, errorMessageRead);
				}
			}
			else
			{
				throw new ODataException(HttpStatusCode.Forbidden, errorMessage);
			}
		}
	}
}
