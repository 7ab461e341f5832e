using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Controllers;
using MeldaRix.Api.Models;
using DocumentumConnector.Util;
using MeldaRix.Libraries.StorageCenter;

namespace DocumentumConnector
{
    /// <summary>
    /// Authorization for every OData call: the caller must be authenticated (the principal of the session cookie, or
    /// the host's), and the Documentum connector must be enabled for the zone.
    /// </summary>
    public class CustomAuthorize : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // Sets the principal before the base check, because that check reads the principal.
            Auth.SetCurrentPrincipalFromSessionCookie();

            if (!IsDocumentumEnabled())
            {
                throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
            }
            // The base check rejects unauthenticated users with 401.
            base.OnAuthorization(actionContext);
        }

        /// <summary>
        /// The zone's DocumentumEnabled setting from the config service; only "true" counts, and a failure reads as off.
        /// </summary>
        private static bool IsDocumentumEnabled()
        {
            try
            {
                var config = ConfigServiceHelpers.GetConfigfromCS(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer, false, null, true);
                return config != null && config.DocumentumEnabled == "true";
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, "IsDocumentumEnabled:: " + ex.Message);
                return false;
            }
        }
    }
}
