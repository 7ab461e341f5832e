using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using StorageCenterOptions = MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions;

namespace DocumentumConnector.Util
{
    /// <summary>
    /// Cloud API access for the connector: a client signed as the zone, acting as the caller's cloud user.
    /// </summary>
    public static class ShareUtility
    {
        private static readonly object SpinLock = new object();

        /// <summary>
        /// A client signed with the zone secret. Without a zone user and with no user id given, the user id is looked
        /// up by the caller's e-mail (from Active Directory, under the caller's Windows identity).
        /// </summary>
        public static async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false, string sfUserId = null)
        {
            var sfUsername = string.Empty;
            if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
            {
                string userName;
                using (Auth.Impersonate(null))
                {
                    userName = WindowsIdentity.GetCurrent().Name;
                }
                if (!MeldaRix.Libraries.StorageCenter.OnPremise.GetEmailIdFromADContext(out sfUsername, userName))
                {
                    throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Failed to get email address from Active Directory.");
                }
            }

            var sfUrl = MeldaRix.StorageCenter.Connector.Web.Shared.ConnectorUtils.GetSfApiUrl();
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            var zoneSecret = MeldaRix.Libraries.StorageCenter.OnPremise.GetZoneSecret();

            IInternalMeldaRixClient sfClient;
            lock (SpinLock)
            {
                var config = MeldaRix.Api.Client.Configuration.Default();
                config.ProxyConfiguration = MeldaRix.Libraries.StorageCenter.OnPremise.GetProxyObject();
                sfClient = new InternalMeldaRixClient(sfUrl, config)
                {
                    CustomAuthentication = new ZoneAuthentication(zoneId, zoneSecret)
                };
            }

            if (!useZoneUser)
            {
                if (string.IsNullOrEmpty(sfUserId))
                {
                    var sfUser = await sfClient.Users.Get(null, sfUsername).ExecuteAsync();
                    sfUserId = sfUser.Id;
                }
                ((ZoneAuthentication)sfClient.CustomAuthentication).UserId = sfUserId;
            }

            return sfClient;
        }

        /// <summary>
        /// The caller's zone user id: the one kept with the session cookie, else looked up again.
        /// </summary>
        public static async Task<string> GetZoneUserIdAsync(HttpRequestMessage request)
        {
            string sfUserId = string.Empty;
            var cookie = HttpContext.Current.Request.Cookies[Auth.CookieName];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value) && HttpContext.Current.Cache[cookie.Value] is SessionCookie session)
            {
                sfUserId = session.ZoneUserId;
            }
            var sfClient = await GetMeldaRixClientAsync(false, sfUserId);
            return ((ZoneAuthentication)sfClient.CustomAuthentication).UserId;
        }
    }
}
