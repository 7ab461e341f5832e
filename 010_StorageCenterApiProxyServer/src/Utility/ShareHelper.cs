/*
 * Signs shares and builds zone-authenticated API clients. GenerateShareSignature gathers the share
 * id with its recipient, parent and item ids and passes them to HMAC.CalculateStringArrayHMAC,
 * keyed by the SHA-256 of the metadata encryption key. GetMeldaRixClient reads the base URL, zone
 * id and zone secret. Under a shared lock it then builds a default configuration carrying the
 * on-premise proxy, and a client that authenticates as the zone on behalf of the given user.
 */
using System.Collections.Generic;
using log4net;
using LogManager = log4net.LogManager;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    public static class ShareHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShareHelper));
        private static IMeldaRixAuthService _meldaRixAuthService = new MeldaRixAuthService();
        private static readonly object ClientConfigurationLock = new object();

        public static string GenerateShareSignature(Share share)
        {
            List<string> keys = new List<string>();
            keys.Add(share.Id);

            // Null recipient, parent or item collections are skipped; only the share id is always
            // included.
            if (share.Recipients != null)
            {
                foreach (ShareAlias shareAlias in share.Recipients)
                {
                    keys.Add(shareAlias.Id);
                }
            }

            if (share.Parent != null)
            {
                keys.Add(share.Parent.Id);
            }
            if (share.Items != null)
            {
                foreach (var item in share.Items)
                {
                    keys.Add(item.Id);
                }
            }
            // Hashing the key text gives a 32-byte HMAC key, and the order of the ids does not
            // matter because they are sorted before signing.
            return HMAC.CalculateStringArrayHMAC(keys.ToArray(), HMAC.SHA256ToBytes(OnPremise.GetMetaEncryptionKey()));
        }

        private static MeldaRix.Api.Client.InternalMeldaRixClient GetMeldaRixClient(string userid)
        {
            var hmacProvider = new HmacSha256Provider();
            // Configure other client settings
            var baseuri = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
            var zoneId = OnPremise.GetZoneID();
            var zoneSecret = OnPremise.GetZoneSecret();
            // The lock is static, so configuration and client creation run one caller at a time.
            lock (ClientConfigurationLock)
            {
                //-- Specify the base url to contact MeldaRix with, as well as credentials used to authenticate as
                //Passing in proxy config to configuration so that we can proxy on-prem if we need to do so.
                var configuration = MeldaRix.Api.Client.Configuration.Default();
                configuration.ProxyConfiguration = OnPremise.GetProxyObject(true);

                return new InternalMeldaRixClient(baseuri, configuration)
                {
                    CustomAuthentication = new ZoneAuthentication(zoneId, zoneSecret, null, userid)
                };
            }
        }
    }
}
