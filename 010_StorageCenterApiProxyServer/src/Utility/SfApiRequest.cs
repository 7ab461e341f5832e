using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;

namespace StorageCenter.Api.Proxy.Server.Utility
{
    /// <summary>
    /// Wrapper for contacting MeldaRix api.
    /// </summary>
    public partial class SfApiRequest<T>: IDisposable where T : ODataObject
    {
        /// <summary>
        /// Keys must be unique. AddParam and the Query setter throw on a repeated key.
        /// </summary>
        private readonly Dictionary<string, string> _uriParams = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();

        /// <summary>
        /// Uses the global Web API JSON formatter, so serialization follows the application's
        /// configured settings.
        /// </summary>
        private readonly MediaTypeFormatter _formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;

        private readonly string _path;
        private readonly HttpMethod _httpMethod;
        private readonly string _zuid;

        private readonly ODataProxyVisitor _encryptionVisitor;
        private readonly ODataProxyVisitor _decryptionVisitor;

        private readonly IMeldaRixAuthService _meldaRixAuthService;

        public string Query
        {
            // Values are URL-encoded, so the receiver's parse of the decrypted query gives them
            // back whole. The query is encrypted as a whole in CreateRequest.
            get { return String.Join("&", _uriParams.Select(u => u.Key + "=" + HttpUtility.UrlEncode(u.Value))); }
            set
            {
                // Parsing a string like "a=1&b=2" adds a and b. A key already present makes Add
                // throw.
                var collection = HttpUtility.ParseQueryString(value);
                foreach (var key in collection.AllKeys)
                {
                    AddParam(key, collection[key]);
                }
            }
        }

        public HttpRequestHeaders Headers { get; set; }

        public ODataObject Body { get; set; }

        /// <summary>
        /// Response is retained for callers in case response headers are needed from MeldaRix
        /// </summary>
        public HttpWebResponse Response { get; private set; }

        public SfApiRequest(string path, HttpMethod httpMethod, string zuid = null, IMeldaRixAuthService meldaRixAuthService = null)
        {
            // Trim / and ? that may be present
            _path = path.Trim('/', '?');
            _httpMethod = httpMethod;

            _zuid = zuid;

            var cryptoKey = OnPremise.GetMetaEncryptionKey();
            var blackList = ProxyServiceHelpers.BlackList;
            // Both visitors share the metadata key and blacklist. One is set to decrypt and the
            // other to encrypt.
            _decryptionVisitor = new ODataProxyVisitor(false, cryptoKey, blackList);
            _encryptionVisitor = new ODataProxyVisitor(true, cryptoKey, blackList);

            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService();
        }

        public void AddParam(string key, string value)
        {
            _uriParams.Add(key, value);
        }
        public void AddCookie(string name, string value)
        {
            _cookies.Add(name, value);
        }
        public void AddCookie(HttpCookie cookie)
        {
            _cookies.Add(cookie.Name, cookie.Value ?? string.Empty);
        }

        HttpWebRequest CreateRequest()
        {
            // Dispose this object request since we are creating a new one
            if (Response != null)
            {
                 Response.Dispose();
                 Response = null;
            }

            // The whole query is encrypted into one value. zoneid and zuid are then appended in
            // clear before the URL is signed, so they are covered by the signature.
            var encEpValue = ProxyServiceHelpers.EncryptUriString(this.Query, true);
            var queryToBeSigned = !String.IsNullOrEmpty(encEpValue) ? encEpValue + "&" : "";
            queryToBeSigned += string.Format("zoneid={0}", OnPremise.GetZoneID());
            if (!string.IsNullOrEmpty(_zuid))
            {
                queryToBeSigned += string.Format("&zuid={0}", _zuid);
            }
            //-- Construct the url that was hopefully calculated by the api.
            var ub = new UriBuilder(_meldaRixAuthService.GetMeldaRixV3ApiBaseUrl() + "/" + _path) { Scheme = Uri.UriSchemeHttps, Query = queryToBeSigned };
            //-- Create the request
            var request = WebRequest.CreateHttp(ProxyServiceHelpers.GetSignedUrl(ub.ToString(), true));
            request.Method = _httpMethod.Method;
            // Redirects are returned to the caller rather than followed, which keeps the signed
            // URL from being replayed elsewhere.
            request.AllowAutoRedirect = false;
            request.Accept = "application/json";

            if (Headers != null)
            {
                // Copy originating headers over, this is for SfApi extensions, merge only certain headers
                // to avoid breaking other expectations
                foreach (var h in Headers.Where(h => h.Key.StartsWith("X-SFAPI")))
                {
                    if (h.Key.Equals("X-SFAPI-Proxy", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Got to make sure we don't enter into an infinite loop
                        throw new ODataException(HttpStatusCode.BadRequest, "Invalid header. Cannot reprocess");
                    }
                    // Multi-valued headers are joined with commas into a single header line.
                    request.Headers.Add(string.Format("{0}: {1}", h.Key, String.Join(",", h.Value)));
                }
            }

            // Add proxy header so we can process it in SfApiHandler
            request.Headers.Add("X-SFAPI-Proxy", "proxyUrl");
            // Cookies are scoped to the target host, so the container sends them only to that
            // host.
            var remoteUri = request.RequestUri.Host;

            request.CookieContainer = new CookieContainer();


            foreach (var cookie in _cookies)
            {
                // Values are URL-encoded because Cookie rejects raw commas and semicolons.
                request.CookieContainer.Add(new Cookie(cookie.Key, HttpUtility.UrlEncode(cookie.Value), "/", remoteUri));
            }

            // Copy request cookies to container instance - I know .NET says cookies are preserved in the headers, but we also want them to be preserved in the
            // cookie collection as well
            if (Headers != null)
            {
                // A name from the incoming headers that matches an explicit cookie overrides it in
                // the container.
                ICollection<CookieHeaderValue> cookies = Headers.GetCookies();
                if (cookies != null)
                {
                    foreach (CookieHeaderValue cookie in cookies)
                    {
                        foreach (CookieState state in cookie.Cookies)
                        {
                            var delayCookie = new Cookie(state.Name, HttpUtility.UrlEncode(state.Value), "/", remoteUri);

                            request.CookieContainer.Add(delayCookie);
                        }
                    }
                }
            }

            // Uses the configured proxy if one exists. Otherwise the default from the system
            // settings is kept.
            request.Proxy = OnPremise.GetProxyObject(true) ?? request.Proxy; //-- The proxy setting priority is web.config > IE
            return request;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && Response != null)
            {
                Response.Dispose();
                Response = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
