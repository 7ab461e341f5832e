/*
 * Rejects a Web API request before the standard AuthorizeAttribute checks unless two conditions
 * hold: the caller has an authenticated Windows identity, and the connector is enabled on the
 * connector config server. A failure throws ODataException, with 401 for a missing identity and
 * 403 when the feature is disabled.
 */
using System.Net;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using SharePointConnector.Util;
using OnPremise = MeldaRix.Libraries.StorageCenter.OnPremise;

namespace SharePointConnector
{
    /// <summary>
    ///  Custom Authorization
    /// </summary>
    public class CustomAuthorize : AuthorizeAttribute
    {
        /// <summary>
        /// Check Authorization
        /// Also checks for General KillSwitch(OnSPEnabled) to restrict user's logon.
        /// </summary>
        /// <param name="actionContext">Action context</param>
        public override void OnAuthorization(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (!Auth.HasAuthenticatedWindowsIdentity())
            {
                throw new ODataException(HttpStatusCode.Unauthorized, "Authenticated Windows identity required.");
            }
            if (!(OnPremise.IsSPEnabled(MeldaRix.Libraries.StorageCenter.ConfigServiceHelpers.ConfigServerType.ConnectorConfigServer)))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            // Reached only when both checks pass; the base attribute then applies its usual
            // authorization.
            base.OnAuthorization(actionContext);
        }
    }
}
