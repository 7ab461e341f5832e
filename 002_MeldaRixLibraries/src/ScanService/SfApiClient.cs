/*
 * Static wrapper over the MeldaRix API for the scan pipeline. It builds a zone-authenticated
 * client on each call and uses it to look up an item's owner, a user's email and an item's folder
 * names. It also writes a DLP or antivirus status back to an item. Lookups turn some errors into
 * empty or null results, which QueueProcessor treats as reasons to skip the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

using Microsoft.Extensions.Logging;

using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities.Extensions;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.ScanService
{
    public static class SfApiClient
    {
        private static readonly ILogger<SfApiClientLogger> _logger = new SzcLogger<SfApiClientLogger>();
        /// <summary>
        /// Shared by all threads, so client construction in GetMeldaRixClient runs one caller at a
        /// time.
        /// </summary>
        private static readonly object SpinLock = new object();
        private static IMeldaRixAuthService _meldaRixAuthService = new MeldaRixAuthService();
        /// <summary>
        /// Builds a new client against the v3 base URL for sfHost, authenticating as ZoneId*botId
        /// with the zone secret and the configured proxy. The avbot identity always drops userid,
        /// so those calls run without a user. Any other bot acts as the given userid, which may
        /// itself be null.
        /// </summary>
        public static InternalMeldaRixClient GetMeldaRixClient(string userid = null, string botId = "dlpbot", string sfHost = null)
        {
            var hmac = new HmacSha256Provider();
            var apiUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl(sfHost);
            _logger.LogDebug("apiUrl: " + apiUrl );
            var zoneUserName = $"{V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().ZoneId}*{botId}";
            var secret = OnPremise.GetZoneSecret();
            InternalMeldaRixClient client;
            lock (SpinLock)
            {
                var configuration = MeldaRix.Api.Client.Configuration.Default();
                configuration.ProxyConfiguration = OnPremise.GetProxyObject();
                client = new InternalMeldaRixClient(apiUrl, configuration);
                //For Avbot, API calls need to be an admin, forcing this by passing in a null userid.
                client.CustomAuthentication = new ZoneAuthentication(zoneUserName, secret, null, botId.Equals("avbot")? null : userid);
            }
            return client;
        }

        public static string GetUserEmail(string userid, string sfHost = null)
        {
            string result = string.Empty;
            try
            {
                // Looks the user up without acting as any user. Only API errors are caught and
                // leave an empty string; other exceptions reach the caller.
                var user = GetMeldaRixClient(null, sfHost: sfHost).Users.Get(userid).ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                result = user.Email;
            }
            catch (ODataException ex)
            {
                _logger.LogError(ex, "api error");
            }
            return result;
        }

        public static IEnumerable<string> GetItemBreadcrumbs(string itemid, string userid, string sfHost = null)
        {
            IEnumerable<string> ibcList = null;
            try
            {
                var client = GetMeldaRixClient(userid, sfHost: sfHost);
                var ibc = client.Items.GetAlias(itemid);

                // Skips the entry whose Id is top and escapes each folder name for use as a URI
                // segment. The projection is lazy, so the escaping happens when the caller
                // enumerates.
                ibcList = client.Items.GetBreadcrumbs(ibc).ExecuteWithNoZkRedirect().Feed.Where(i => i.Id != "top").Select(i => Uri.EscapeDataString(i.Name));
            }
            catch (ODataException ex)
            {
                // A not-found error is logged and yields null; every other API error is rethrown.
                if (ex.Code != HttpStatusCode.NotFound)
                    throw;
                _logger.LogWarning("item: " + itemid + " not found");
            }

            return ibcList;
        }

        public static string GetUserIdForItem(string itemid, string sfHost = null)
        {
            string result = string.Empty;
            try
            {
                var client = GetMeldaRixClient(null, sfHost: sfHost);
                var ibc = client.Items.GetAlias(itemid);
                // Expanding Owner returns the owner with the item in one request. Any failure,
                // including a null Owner, yields an empty string.
                var item = client.Items.Get(ibc).Expand("Owner").ExecuteWithNoZkRedirect();
                result = item.Owner.Id;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Exception");
            }
            return result;
        }

        public static void SetScanStatus(
            string itemid,
            FileClassificationLevel classification,
            FeatureType featureType = FeatureType.DLP,
            string zuid = null,
            string sfHost = null)
        {
            try
            {

                // DLP updates act as zuid through dlpbot, while every other feature type uses
                // avbot and runs without a user. A feature type that is neither DLP nor Antivirus
                // builds the client and alias but writes nothing.
                var client = GetMeldaRixClient(zuid, featureType == FeatureType.DLP ? "dlpbot" : "avbot", sfHost);
                var ibc = client.Items.GetAlias(itemid);

                if (featureType == FeatureType.DLP)
                {
                    // Only Rejected maps to a failing status; every other level is written as OK.
                    var dlp = new ItemDlpInfo
                    {
                        Status = classification == FileClassificationLevel.Rejected ? DlpStatus.Rejected : DlpStatus.OK
                    };
                    dlp = client.DlpPolicies.UpdateDlpInfoByItem(ibc, dlp).ExecuteWithNoZkRedirect();

                    if (dlp != null)
                    {
                        _logger.LogInformation($"updated: {itemid} => {dlp.Status}");
                    }
                    else
                    {
                        _logger.LogWarning("item: failed to update DlpInfo for " + itemid);
                    }
                }
                else if (featureType == FeatureType.Antivirus)
                {
                    var av = new File
                    {
                        VirusStatus = classification == FileClassificationLevel.Rejected ? FileVirusStatus.Infected : FileVirusStatus.Ok
                    };

                    // The antivirus update addresses the item by its raw id, while the DLP update
                    // above uses the alias.
                    av = client.Items.UpdateFile(itemid, av).ExecuteWithNoZkRedirect();

                    if (av != null)
                    {
                        _logger.LogInformation($"updated: {itemid} => {av.VirusStatus}");
                    }
                    else
                    {
                        _logger.LogWarning("item: failed to update AVInfo for " + itemid);
                    }

                }
            }
            catch (ODataException ex)
            {
                // A not-found error is logged and ignored. Other API errors propagate and, in
                // ProcessItem, keep the queue item from being deleted.
                if (ex.Code != HttpStatusCode.NotFound)
                    throw;
                _logger.LogWarning("item: " + itemid + " not found");
            }
        }

        private class SfApiClientLogger { }
    }
}
