using System;
using System.Net;
using System.Net.Http;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// Where the MeldaRix web app and its v3 API are, and HTTP clients to reach them.
    /// </summary>
    public class MeldaRixAuthService : IMeldaRixAuthService
    {
        internal const string AuthCookieName = "SFAPI_AuthId";
        private const string V3Path = "sf/v3";

        private readonly IProxyServiceHelpers _proxyServiceHelpers;

        public MeldaRixAuthService(IProxyServiceHelpers proxyServiceHelpers = null)
        {
            _proxyServiceHelpers = proxyServiceHelpers ?? new ProxyServiceHelpers();
        }

        public string GetMeldaRixUrl(bool getNewUrl = false)
        {
            // Options are read on every call, so a changed setting is always seen.
            var options = V6Config.Get<StorageCenterOptions>();
            var url = string.IsNullOrEmpty(options.MeldaRixUrl) ? options.MeldaRixDefaultUrl : options.MeldaRixUrl;
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            return url.TrimEnd('/') + "/";
        }

        public string GetMeldaRixV3ApiBaseUrl(string sfHost = null)
        {
            var webUrl = string.IsNullOrEmpty(sfHost) ? GetMeldaRixUrl() : sfHost;
            if (webUrl.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                webUrl = Uri.UriSchemeHttps + "://" + webUrl;
            }
            var webUri = new Uri(webUrl);
            // A loopback address is a local control plane: its API answers on the same authority.
            var apiAuthority = webUri.IsLoopback
                ? new Uri(webUri.GetLeftPart(UriPartial.Authority) + "/")
                : new MeldaRixAuthorityPolicy().GetApiAuthority(webUri.GetLeftPart(UriPartial.Authority));
            return apiAuthority.GetLeftPart(UriPartial.Authority) + "/" + V3Path;
        }

        public HttpClient CreateHttpClient(string baseUrl, string authId)
        {
            var handler = new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                UseCookies = true
            };
            var proxy = _proxyServiceHelpers.GetProxyObject();
            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }
            var baseUri = new Uri(baseUrl);
            if (!string.IsNullOrEmpty(authId))
            {
                handler.CookieContainer.Add(new Uri(baseUri.GetLeftPart(UriPartial.Authority)), new Cookie(AuthCookieName, authId, "/"));
            }
            return new HttpClient(handler) { BaseAddress = baseUri };
        }

        /// <summary>
        /// Stores https://host/ as the MeldaRix URL when the host passes the authority policy. A stored URL
        /// that already names this host is kept as it is (so a configured scheme/port stays).
        /// </summary>
        public bool TrySetSfAccountUrl(string sfAccountUrl)
        {
            if (string.IsNullOrWhiteSpace(sfAccountUrl))
            {
                return false;
            }
            var stored = GetMeldaRixUrl();
            if (!string.IsNullOrEmpty(stored) && Uri.TryCreate(stored, UriKind.Absolute, out var storedUri) &&
                string.Equals(storedUri.Host, sfAccountUrl, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                var authority = new MeldaRixAuthorityPolicy().ValidateAuthority(sfAccountUrl);
                return V6Config.GetWritable<StorageCenterOptions>()
                    .TryUpdate(x => x.SetMeldaRixUrl(authority.GetLeftPart(UriPartial.Authority) + "/"));
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The zone-authenticated v3 client, built as SfApiClient builds it.
        /// </summary>
        public MeldaRix.Api.Client.IInternalMeldaRixClient GetMeldaRixClient()
        {
            return MeldaRix.Libraries.ScanService.SfApiClient.GetMeldaRixClient();
        }
    }
}
