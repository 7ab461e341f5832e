using System.Net;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using SharePointConnector.Util;

namespace SharePointConnector
{
	/// <summary>
	/// Validates if SzC is write enabled.
	/// </summary>
	public class WriteEnabled : ActionFilterAttribute
	{
		/// <summary>
		/// Provides the ability to conditionally apply logic to an action before the action executes.
		/// </summary>
		/// <param name="actionContext">The action context.</param>
		public override void OnActionExecuting(HttpActionContext actionContext)
		{
			const string errorMessage = "StorageZone Connector for SharePoint not enabled.";
			const string errorMessageWrite = "StorageZone Connector for SharePoint is not write enabled.";

			if (V6Config.Get<SharePointConnectorOptions>().IsEnabled)
			{
				// Same order as ReadEnabled: the connector must be on before the write flag is
				// looked at.
				if (V6Config.Get<SharePointConnectorOptions>().IsWriteEnable)
				{
					base.OnActionExecuting(actionContext);
				}
				else
				{
					// The 403 is also hidden as a 404 when CommonExceptionFilter handles it.
					throw new ODataException(HttpStatusCode.Forbidden, errorMessageWrite);
				}
			}
			else
			{
				throw new ODataException(HttpStatusCode.Forbidden, errorMessage);
			}
		}
	}
}
