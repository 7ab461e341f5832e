/*
 * Builds API clients authenticated with the zone's id and shared secret, optionally acting for a
 * specific user. GetMeldaRixClientDetailsAsync chooses the user. With useZoneUser the client stays
 * zone-only, and with an explicit sfUserId that id is used. Otherwise the Windows identity name,
 * read under impersonation, is resolved to an email through Active Directory and then to a user
 * through the API. CreateSFClient builds the bare client from ConnectorUtils.GetSfApiUrl, the
 * configured zone id and the zone secret.
 */
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Net;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public class MeldaRixClientFactory : IMeldaRixClientFactory
    {
        private static readonly object SpinLock = new object();
        private readonly ILogger<MeldaRixClientFactory> _logger = new SzcLogger<MeldaRixClientFactory>();
        private readonly IAuthService _authService = new AuthService();
        /// <summary>
        /// Registered on user clients: a domain change whose target path starts with /ProxyService/
        /// is refused with a 403 error, and any other is followed as a redirect.
        /// </summary>
        private static readonly ChangeDomainCallback ProxyServiceCallback =
            (_, redirection) =>
            {
                if (redirection.Uri != null && 
                    redirection.Uri.AbsolutePath.StartsWith(
                        "/ProxyService/", 
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new ODataException(
                        HttpStatusCode.Forbidden,
                        "Cannot share files from a connector if your Default Storage Zone is Restricted.");
                }
                
                return EventHandlerResponse.Redirect(redirection);
            };

        /// <summary>
        /// Create a meldaRix Client
        /// </summary>
        /// <remarks>
        /// Throws if user cannot be identified.
        /// </remarks>
        public async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(
            bool useZoneUser = false, string sfUserId = null)
        {
            var (client, _) = await GetMeldaRixClientDetailsAsync(useZoneUser, sfUserId);
            return client;
        }

        public async Task<(IInternalMeldaRixClient client, User sfUser)> GetMeldaRixClientDetailsAsync(
            bool useZoneUser = false, string sfUserId = null)
        {
            var email = string.Empty;

            // The Active Directory lookup runs only when a user is needed and no id was given;
            // with useZoneUser=true or a non-empty sfUserId it is skipped.
            if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
            {
                string username = null;
                _authService.RunImpersonated(() =>
                {
                    username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                    _logger.LogDebug("GetMeldaRixClientAsync: Username acquired - " + username);
                });

                // A failed lookup stops here with a 403, before any client is built.
                bool ok = OnPremise.GetEmailIdFromADContext(ref email, username);
                if (!ok)
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "Failed to get email address from Active Directory.");
                }
            }

            var client = CreateSFClient();
            
            User sfUser = null;
            if (!useZoneUser)
            {
                // Only this path fills sfUser, so the returned user is null whenever an id was
                // supplied or useZoneUser is true.
                if (string.IsNullOrEmpty(sfUserId))
                {
                        sfUser = await client.Users.Get(emailaddress: email).ExecuteAsync();

                    sfUserId = sfUser.Id;
                }

                // The cast relies on CreateSFClient having set a ZoneAuthentication; the user id
                // is attached to that authentication object.
                var zoneAuth = (client.CustomAuthentication as ZoneAuthentication);
                zoneAuth.UserId = sfUserId;
                client.AddChangeDomainHandler(ProxyServiceCallback);
            }
            return (client, sfUser);
        }

        /// <summary>
        /// Creates an unauthorized meldaRixClient
        /// </summary>
        public IInternalMeldaRixClient CreateSFClient()
        {
            var sha256Provider = new HmacSha256Provider();
            IInternalMeldaRixClient sfc;
            var sfApiUrl = ConnectorUtils.GetSfApiUrl();
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            var sharedSecret = OnPremise.GetZoneSecret();
            // Only building the configuration and the client happens inside the static lock, so
            // concurrent calls build clients one at a time, while the URL, zone id and secret are
            // read outside it.
            lock (SpinLock)
            {
                var configuration = Api.Client.Configuration.Default();
                configuration.ProxyConfiguration = OnPremise.GetProxyObject();
                sfc = new InternalMeldaRixClient(sfApiUrl, configuration)
                {
                    CustomAuthentication = new ZoneAuthentication(zoneId, sharedSecret)
                };
            }

            return sfc;
        }
    }
}
