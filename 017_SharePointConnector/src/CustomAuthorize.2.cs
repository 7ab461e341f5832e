using System.Net;
using System.Web.Http;
using System.Web.Http.Controllers;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using SharePointConnector.Util;


namespace SharePointConnector
{
	/// <summary>
	/// Authorization class that enforces all calls are to the OData service only and that all calls have been authenticated
	/// </summary>
	public class CustomAuthorize : AuthorizeAttribute
	{
		/// <summary>
		/// Handles validation logic for all inbound requests concerning external authentication and verifying the session http cookie
		/// </summary>
		/// <param name="actionContext">Context of where the request is currently in the lifecycle and provides access to technical information about the inbound request and future responses</param>
		public override void OnAuthorization(HttpActionContext actionContext)
		{
			// Sets the principal before the base check, because that check reads the principal.
			Auth.SetCurrentPrincipalFromSessionCookie();

			bool IS_SP_ENABLED = OnPremise.IsSPEnabled();
			// The connector-wide switch is checked before authentication, so when it is off every
			// caller gets 403, even one with a valid session.
			if (!IS_SP_ENABLED)
			{
				throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
			}
			// The base check rejects unauthenticated users with 401.
			base.OnAuthorization(actionContext);
		}
	}
}
