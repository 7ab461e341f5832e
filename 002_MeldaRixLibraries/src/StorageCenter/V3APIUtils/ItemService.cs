/*
 * Fetches one item from the v3 API at a caller-given base URI and returns the HTTP status and body
 * text without interpreting them. The request URL carries the escaped item id and the configured
 * zone id. It is passed through ProxyServiceHelpers.GetSignedUrl before an HttpClient from the
 * auth service sends it.
 */
using System;
using System.Net.Http;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// Items of the v3 API at baseUri (the record's API base, e.g. "https://account.sf-api.com/sf/v3"). Requests are
    /// authorized by signing the URL with the zone secret, as StorageCenterService does.
    /// </summary>
    public class ItemService : IItemService
    {
        private readonly IMeldaRixAuthService _meldaRixAuthService;
        private readonly IProxyServiceHelpers _proxyServiceHelpers;

        public ItemService(IMeldaRixAuthService meldaRixAuthService, IProxyServiceHelpers proxyServiceHelpers)
        {
            // Null dependencies are replaced with default implementations, and the default auth
            // service is built on the same proxy helpers.
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService(_proxyServiceHelpers);
        }

        public ItemResponse GetItem(string baseUri, string itemId)
        {
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            // Trailing slashes on baseUri are trimmed, so a base ending in "/v3/" gives
            // "/v3/Items(abc)?zoneid=z1" rather than a double slash.
            var url = ProxyServiceHelpers.GetSignedUrl(
                baseUri.TrimEnd('/') + string.Format("/Items({0})?zoneid={1}", Uri.EscapeDataString(itemId ?? string.Empty), Uri.EscapeDataString(zoneId ?? string.Empty)),
                true);
            using (HttpClient httpClient = _meldaRixAuthService.CreateHttpClient(baseUri, null))
            using (HttpResponseMessage response = httpClient.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                // The async calls are blocked on, and a non-success status is returned in
                // HttpStatusCode rather than thrown.
                return new ItemResponse
                {
                    HttpStatusCode = response.StatusCode,
                    Content = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult()
                };
            }
        }
    }
}
