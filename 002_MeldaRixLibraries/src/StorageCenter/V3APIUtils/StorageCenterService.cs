/*
 * Reads the storage center's record from the v3 API and posts heartbeats for it. Both methods
 * build a URL from the auth service's v3 base URL, the escaped storage center id and the
 * configured zone id. They sign it with ProxyServiceHelpers.GetSignedUrl and send it through an
 * HttpClient that the auth service creates. That client is disposed when each call ends.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// The storage center's own record in the v3 API. Requests are authorized by signing the URL
    /// with the zone secret, as the zone updates are.
    /// </summary>
    public class StorageCenterService : IStorageCenterService
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IProxyServiceHelpers _proxyServiceHelpers;

        public StorageCenterService(IMeldaRixAuthService meldaRixAuthService, IProxyServiceHelpers proxyServiceHelpers)
        {
            // Null dependencies get default implementations, and the default auth service shares
            // these proxy helpers.
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService(_proxyServiceHelpers);
        }

        public async Task<Common.Models.StorageCenter> GetStorageCenterAsync(string storageCenterId)
        {
            var baseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            // A null id or zone id becomes an empty string before escaping; e.g. a null id with
            // zone "z 1" gives "/StorageCenters()?zoneid=z%201".
            var url = ProxyServiceHelpers.GetSignedUrl(
                baseUrl + string.Format("/StorageCenters({0})?zoneid={1}", Uri.EscapeDataString(storageCenterId ?? string.Empty), Uri.EscapeDataString(zoneId ?? string.Empty)),
                true);
            using (HttpClient httpClient = _meldaRixAuthService.CreateHttpClient(baseUrl, null))
            using (HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                // A non-success status returns null, as does an empty body below, so null covers
                // both error replies and empty records.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrEmpty(json) ? null : SafeJsonConverter.Deserialize<Common.Models.StorageCenter>(json);
            }
        }

        /// <summary>
        /// A reply that is not a success throws, so the caller's check reports the failure.
        /// </summary>
        public async Task SendStorageCenterHeartbeatAsync(string storageCenterId, string version, System.Collections.Generic.Dictionary<string, object> insights)
        {
            var baseUrl = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            var url = ProxyServiceHelpers.GetSignedUrl(
                baseUrl + string.Format("/StorageCenters({0})/Heartbeat?zoneid={1}", Uri.EscapeDataString(storageCenterId ?? string.Empty), Uri.EscapeDataString(zoneId ?? string.Empty)),
                true);
            // The body is a JSON object whose Version and Insights properties come straight from
            // the arguments.
            var body = SafeJsonConverter.Serialize(new { Version = version, Insights = insights });
            using (HttpClient httpClient = _meldaRixAuthService.CreateHttpClient(baseUrl, null))
            using (var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await httpClient.PostAsync(url, content).ConfigureAwait(false))
            {
                // EnsureSuccessStatusCode raises HttpRequestException here; the response body is
                // never read.
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
