/*
 * Forwards one client request to the cloud API and rebuilds the reply for the client. The path,
 * query, method, headers, cookies and body go out through SendToMeldaRixAsync. A reply that is not
 * JSON, is empty or has a status of 300 or more goes back as text. A JSON reply is deserialized
 * into an OData object, handled by its type, walked by _proxyToSf and serialized with the Web API
 * JSON formatter.
 */
using log4net;
using StorageCenter.Api.Proxy.Server.Utility;
using MeldaRix.Api.Models;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StorageCenter.Api.Proxy.Server
{
    public partial class ProxyBackendProcessing
    {
        /// <summary>
        /// Relays a client's API request to the cloud API as the zone user: the path after the proxy's
        /// "/proxyservice/v3" segment and the query go out through SendToMeldaRixAsync (names in the body
        /// encrypted there); a JSON answer comes back with its names decrypted, upload and download
        /// specifications prepared on the storage center, and share signatures augmented.
        /// </summary>
        public async Task<HttpResponseMessage> ProxyAsync(HttpRequestMessage request, object body = null)
        {
            var path = request.RequestUri.AbsolutePath;
            var index = path.IndexOf(ProxyUrlSegment, StringComparison.OrdinalIgnoreCase);
            // Everything after the first case-insensitive match of ProxyUrlSegment is kept, so
            // /x/proxyservice/v3/Items(id) gives /Items(id); without a match the whole path is
            // forwarded.
            var relativeUrl = index >= 0 ? path.Substring(index + ProxyUrlSegment.Length) : path;
            var uriparams = request.RequestUri.Query.TrimStart('?');
            var method = request.Method.Method;

            if (body == null)
            {
                // A body supplied by the caller is used as given; otherwise the request content is
                // read here.
                body = await RequestFactory.GetInstance().ReadAsAsync(request);
            }

            var cookieJar = new CookieContainer();
            var meldaRixHost = new Uri(MeldaRixUrl).Host;
            foreach (var state in request.Headers.GetCookies().SelectMany(c => c.Cookies))
            {
                // Client cookies are re-scoped to the cloud host with path "/", so the container
                // sends them upstream; values are URL-encoded because Cookie rejects characters
                // such as ';' and ',' in a value.
                cookieJar.Add(new Cookie(state.Name, System.Web.HttpUtility.UrlEncode(state.Value), "/", meldaRixHost));
            }

            HttpWebResponse webResponse;
            try
            {
                webResponse = await SendToMeldaRixAsync(method, relativeUrl, uriparams, request.Headers, cookieJar, body);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // An HTTP error still carries a response, and it is taken over so its status and
                // body reach the client; a failure with no response still throws.
                webResponse = (HttpWebResponse)ex.Response;
            }

            using (webResponse)
            {
                string text;
                using (var reader = new StreamReader(webResponse.GetResponseStream()))
                {
                    text = await reader.ReadToEndAsync();
                }

                var response = new HttpResponseMessage(webResponse.StatusCode);
                var isJson = (webResponse.ContentType ?? string.Empty).IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
                // Only a non-empty JSON reply with a status below 300 is parsed; anything else,
                // API errors included, is copied back as text with the upstream content type.
                if (!isJson || string.IsNullOrWhiteSpace(text) || (int)webResponse.StatusCode >= 300)
                {
                    response.Content = new StringContent(text ?? string.Empty);
                    if (!string.IsNullOrEmpty(webResponse.ContentType))
                    {
                        response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(webResponse.ContentType);
                    }
                    return response;
                }

                // The reply must be a top-level JSON object; a "value" array marks a feed, which
                // is read as ODataFeed, and anything else is read as a single ODataObject.
                var token = JObject.Parse(text);
                var serializer = new JsonSerializer();
                serializer.Converters.Add(new ODataConverter());
                var type = token["value"] is JArray ? typeof(ODataFeed<ODataObject>) : typeof(ODataObject);
                var result = (ODataObject)token.ToObject(type, serializer);

                // Download and upload specifications are prepared in place, while share aliases
                // and shares are replaced by whatever their handlers return, which is why result
                // is reassigned.
                if (result is DownloadSpecification downloadSpecification)
                {
                    await ProcessDownloadRequestAsync(downloadSpecification, request.Headers, cookieJar);
                }
                else if (result is UploadSpecification uploadSpecification)
                {
                    await ProcessUploadRequestAsync(uploadSpecification, request.Headers, cookieJar);
                }
                else if (result is ShareAlias shareAlias)
                {
                    result = await ProcessShareAliasObjectAsync(shareAlias, request.Headers, cookieJar, method);
                }
                else if (result is Share share)
                {
                    result = await ProcessShareObjectAsync(share, request.Headers, cookieJar, method);
                }

                result.Accept(_proxyToSf, "/ODataObject");

                var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
                // Passing the runtime type serializes the members of the subclass, not only those
                // of ODataObject.
                response.Content = new ObjectContent(result.GetType(), result, formatter);
                return response;
            }
        }
    }
}
