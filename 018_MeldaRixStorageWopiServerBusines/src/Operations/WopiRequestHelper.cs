using System.Net;
using System.Threading.Tasks;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Context;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Models;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Checks made on a WOPI request before the MeldaRix API is called for it.
    /// </summary>
    public static class WopiRequestHelper
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(WopiRequestHelper));

        /// <summary>
        /// The container info decrypted from the access token must name the owner, the zone and the MeldaRix
        /// account the calls are made for (zone authentication is built from them); otherwise 401.
        /// </summary>
        public static Task<CallingResult> CheckMeldaRixAuthentication(BaseContainerInfo containerInfo, IOperationContext context)
        {
            if (containerInfo == null || string.IsNullOrWhiteSpace(containerInfo.OwnerId) ||
                string.IsNullOrWhiteSpace(containerInfo.ZoneId) || string.IsNullOrWhiteSpace(containerInfo.MeldaRixUrl))
            {
                Log.Error($"No MeldaRix user, zone or account for the request. Operation: {context?.Operation}, ItemId: {context?.ItemId}");
                return Task.FromResult(new CheckResponseResult { HttpStatusCode = HttpStatusCode.Unauthorized }.GetErrorResponse());
            }

            return Task.FromResult(new CallingResult { Status = true, StatusCode = (int)HttpStatusCode.OK });
        }
    }
}
