/*
 * Forwards proxied requests to two backends and reworks what comes back. SendToMeldaRixAsync adds
 * zone id and zone-user id, encrypts the passthrough query and signs the URL for the API at
 * MeldaRixUrl. SendToStorageCenterAsync signs and forwards to a storage center URL as given. The
 * download, upload and share methods build on these two senders: they prepare downloads, re-sign
 * upload URIs around a fetched upload id, and recompute share signatures through GET and PATCH
 * calls. One lazily created instance holds the two ODataProxyVisitor objects and the API base URL,
 * and zone user ids are cached per username in a static in-memory cache.
 */
using log4net;
using LogManager = log4net.LogManager;
using StorageCenter.Api.Proxy.Server.Utility;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace StorageCenter.Api.Proxy.Server
{
    public partial class ProxyBackendProcessing
    {
        #region Fields / Variables

        private const string ProxyUrlSegment = "/proxyservice/v3";
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProxyBackendProcessing));
        /// <summary>
        /// Static and shared by every request; GetZoneUserIdAsync uses it to map a username to its
        /// zone user id.
        /// </summary>
        private static readonly ICacheProvider ProxyCacheProvider = InMemoryCacheProvider.Instance;
        /// <summary>
        /// The trailing '/' is trimmed so that appending "/downloadprepstart.ashx" in
        /// ProcessDownloadRequestAsync yields a single slash even when the registry value ends in
        /// '/'.
        /// </summary>
        private static readonly string StorageCenterUrl = OnPremise.getRegistryValue("StorageCenterUrl").TrimEnd('/');
        /// <summary>
        /// Read once when the type is initialised, then appended as "zoneid" to every
        /// SendToMeldaRixAsync query.
        /// </summary>
        private static readonly string ZoneId = OnPremise.GetZoneID();
        /// <summary>
        /// Set once in the constructor from the auth service; it is the prefix for every relative
        /// URL sent by SendToMeldaRixAsync.
        /// </summary>
        private readonly string MeldaRixUrl;
        /// <summary>
        /// Built with false and the meta encryption key; applied at path "/Share" to the Share read
        /// back after a PATCH in UpdateShareSignatureAsync.
        /// </summary>
        private readonly ODataProxyVisitor _proxyToSf;
        /// <summary>
        /// Built with true and the same key; applied at path "/ODataObject" to ODataObject bodies
        /// before SendToMeldaRixAsync writes them out.
        /// </summary>
        private readonly ODataProxyVisitor _sfToProxy;

        #endregion

        #region SendToMeldaRixAsync

        /// <summary>
        /// Returns the raw response without following redirects. Non-success statuses surface as
        /// the WebException thrown by HttpWebRequest, which the share methods catch to read the
        /// status. Those callers close the response after reading it.
        /// </summary>
        public async Task<HttpWebResponse> SendToMeldaRixAsync(string method, string relativeUrl = null,
            string uriparams = null, HttpRequestHeaders headers = null, CookieContainer cookieJar = null,
            object body = null, string zuid = null)
        {
            HttpWebResponse webResponse = null;

            // Example: uriparams "$expand=Creator" becomes encrypted text E, and the final query
            // is "E&zoneid=Z&zuid=U". With no uriparams the query is just "zoneid=Z&zuid=U".
            var uri = string.Empty;
            if (!String.IsNullOrEmpty(uriparams))
            {
                // Assumption: Query has been encrypted the same way the original client encrypted it.  At the
                // moment, req_passthrough is encrypted in the WCF proxy.
                uri = ProxyServiceHelpers.EncryptUriString(uriparams);
            }

            uri += String.IsNullOrEmpty(uri) ? "" : "&";
            uri = uri + "zoneid=" + ZoneId;
            // When no zuid is passed, the id of the current request's user is looked up. The share
            // methods pass a creator id here so that the call is made as the share's creator.
            uri = uri + "&zuid=" + (zuid ?? await GetZoneUserIdAsync());

            // relativeUrl is URL-decoded before it is joined, e.g. "/Shares(abc)". The base URL
            // comes from the constructor.
            var getURL = MeldaRixUrl + HttpUtility.UrlDecode(relativeUrl) + "?" + uri;
            // Signing happens after zoneid and zuid are appended, so the signature covers them
            // too.
            getURL = ProxyServiceHelpers.GetSignedUrl(getURL, true);

            Log.DebugFormat("SendToMeldaRixAsync() Outbound: {0} {1}", method, getURL);

            var sfRequest = HttpWebRequest.CreateHttp(getURL);
            sfRequest.Method = method;

            // Marks the outgoing call as proxied. Any incoming request that already carries this
            // header is refused below, so a request is not forwarded through the proxy twice.
            sfRequest.Headers.Add("X-SFAPI-Proxy", "proxyUrl");
            sfRequest.CookieContainer = cookieJar;

            //if proxy object is there then only set new proxy
            sfRequest.Proxy = OnPremise.GetProxyObject() ?? sfRequest.Proxy;

            // By default only headers beginning with "X-SFAPI" are copied, compared without regard
            // to case. AllowAllSfHeaders widens this to every "X-SF" header.
            string sFapiHeaderString = @"X-SFAPI";
            if (AppSettings.AllowAllSfHeaders)
            {
                sFapiHeaderString = @"X-SF";
            }
            // Each incoming header is enumerated; callers in this class always pass the incoming
            // request's headers.
            foreach (var h in headers)
            {
                if (h.Key.StartsWith(sFapiHeaderString, StringComparison.OrdinalIgnoreCase))
                {
                    // This is an exact, case-sensitive comparison, unlike the prefix test above.
                    if (h.Key.Equals("X-SFAPI-Proxy"))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest,
                        "Request contains X-SFAPI-Proxy header - cannot reprocess");
                    }

                    // Only the first value of a multi-valued header is forwarded.
                    sfRequest.Headers.Add(String.Format("{0}: {1}", h.Key, h.Value.FirstOrDefault()));
                }
            }

            var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
            // Any body is ignored for GET. For other methods it is serialized with the Web API
            // JSON formatter straight into the request stream.
            if ((body != null) && (method != System.Net.Http.HttpMethod.Get.Method))
            {
                sfRequest.ContentType = "application/json";

                if(body is ODataObject)
                {
                    (body as ODataObject).Accept(_sfToProxy, "/ODataObject");
                }
                await
                    formatter.WriteToStreamAsync(body.GetType(), body
                        , await sfRequest.GetRequestStreamAsync(), null, null);
            }
            else
            {
                // Requests without a body are sent with an explicit zero content length.
                sfRequest.ContentLength = 0;
            }

            // Redirect responses are returned to the caller as they are instead of being followed.
            sfRequest.AllowAutoRedirect = false;
            webResponse = await sfRequest.GetResponseAsync() as HttpWebResponse;

            // The cast yields null for a response that is not an HTTP response; that case is
            // reported as a 500.
            if (webResponse == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Unable to connect to remote server: " + sfRequest.RequestUri.ToString());
            }

            Log.DebugFormat("SendToMeldaRixAsync() Response Received: {0} {1}", method, getURL);
            return webResponse;
        }

        #endregion

        /// <summary>
        /// Same forwarding as SendToMeldaRixAsync, but to the storage center: no zoneid or zuid is
        /// added, the query is not encrypted, and only case-sensitive "X-SFAPI" headers are copied.
        /// </summary>
        public async Task<HttpWebResponse> SendToStorageCenterAsync(string url, string method,
            string relativeUrl = null, string uriparams = null, HttpRequestHeaders headers = null,
            CookieContainer cookieJar = null, string body = null)
        {
            HttpWebResponse webResponse = null;

            // A non-empty uriparams gets a trailing '&', e.g. "a=1" becomes "?a=1&" on the URL. No
            // zoneid or zuid follows it.
            var uri = uriparams;
            uri += String.IsNullOrEmpty(uri) ? "" : "&";

            var getURL = url + relativeUrl;
            if (!string.IsNullOrEmpty(uri))
            {
                getURL = getURL + "?" + uri;
            }

            // The URL is signed after the query is attached, so the signature covers the query.
            getURL = ProxyServiceHelpers.GetSignedUrl(getURL, true);

            Log.DebugFormat("SendToStorageCenterAsync() Outbound: {0} {1}", method, getURL);

            var sfRequest = HttpWebRequest.CreateHttp(getURL);
            sfRequest.Method = method;

            sfRequest.Headers.Add("X-SFAPI-Proxy", "proxyUrl");
            sfRequest.CookieContainer = cookieJar;

            //if proxy object is there then only set new proxy
            sfRequest.Proxy = OnPremise.GetProxyObject() ?? sfRequest.Proxy;
            foreach (var h in headers)
            {
                if (h.Key.StartsWith("X-SFAPI"))
                {
                    if (h.Key.Equals("X-SFAPI-Proxy"))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest,
                        "Request contains X-SFAPI-Proxy header - cannot reprocess");
                    }

                    sfRequest.Headers.Add(String.Format("{0}: {1}", h.Key, h.Value.FirstOrDefault()));
                }
            }

            if (body != null)
            {
                sfRequest.ContentType = "application/json";

                // ContentLength is the UTF-8 byte count, not the character count, so non-ASCII
                // bodies are framed correctly.
                byte[] postBytes = Encoding.UTF8.GetBytes(body);

                sfRequest.ContentLength = postBytes.Length;
                // The timeout is 900000 ms, or 15 minutes, and is set only when a body is sent.
                sfRequest.Timeout = 900000;
                // The request stream is disposed before GetResponseAsync is called, which
                // completes the written body.
                using (var requestStream = await sfRequest.GetRequestStreamAsync())
                {
                    await requestStream.WriteAsync(postBytes, 0, postBytes.Length);
                }
            }
            else
            {
                sfRequest.ContentLength = 0;
            }

            sfRequest.AllowAutoRedirect = false;
            webResponse = await sfRequest.GetResponseAsync() as HttpWebResponse;

            if (webResponse == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Unable to connect to remote server: " + sfRequest.RequestUri.ToString());
            }

            Log.DebugFormat("SendToStorageCenterAsync() Response Received: {0} {1}", method, getURL);
            return webResponse;
        }

        #region Download and Upload Requests

        /// <summary>
        /// Posts the specification's PrepareXmlInfo to the download-prep URL. It returns the prep
        /// result string once the HTTP status is OK and the result code is not negative.
        /// </summary>
        public async Task<string> ProcessDownloadRequestAsync(DownloadSpecification downloadSpecObj,
            HttpRequestHeaders headers, CookieContainer cookieJar)
        {
            string Response = string.Empty;
            HttpWebResponse webresponse = null;

            string downloadPrepStartURL = string.Empty;

            // With no prep URL supplied, one is built from the "dt" parameter of DownloadUrl and
            // signed with false. SendToStorageCenterAsync then signs it again with true.
            if (null == downloadSpecObj.DownloadPrepStartURL)
            {
                var nvc = downloadSpecObj.DownloadUrl.ParseQueryString();
                var downloadTicket = nvc["dt"];
                downloadPrepStartURL = StorageCenterUrl + "/downloadprepstart.ashx?dt=" + downloadTicket;
                downloadPrepStartURL = ProxyServiceHelpers.GetSignedUrl(downloadPrepStartURL, false);
            }
            else
            {
                downloadPrepStartURL = downloadSpecObj.DownloadPrepStartURL.ToString();
            }

            string xmlString = downloadSpecObj.PrepareXmlInfo;

            try
            {
                // The full prep URL is passed as the base URL, with no relative path and no query
                // parameters.
                webresponse = await SendToStorageCenterAsync(downloadPrepStartURL, System.Net.Http.HttpMethod.Post.Method, null, null, headers, cookieJar, xmlString);
                var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
                // The body is read only when a content type is present; otherwise Response stays
                // empty.
                if (webresponse.ContentType != null)
                {
                    var result = await formatter.ReadFromStreamAsync(typeof(string), webresponse.GetResponseStream(), null, null);
                    Response = result as string;
                }
            }
            catch (WebException wex)
            {
                Response = string.Empty;
                if (wex != null)
                {
                    webresponse = (HttpWebResponse)wex.Response;
                }
            }

            if (webresponse == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Unable to connect to remote server: " + downloadPrepStartURL);
            }

            // Any status other than OK becomes an ODataException carrying the backend's status and
            // description.
            if (webresponse.StatusCode != HttpStatusCode.OK)
            {
                throw new ODataException(webresponse.StatusCode, webresponse.StatusDescription);
            }

            // The response is closed before the prep result is checked.
            webresponse.Close();

            ThrowIfDownloadPrepError(Response, downloadPrepStartURL, xmlString);

            return Response;
        }

        public void ThrowIfDownloadPrepError(string prepResultStr, string downloadPrepStartURL, string xmlString)
        {
            // The result is parsed as an integer: zero or positive returns without throwing.
            // Example: "-70" throws the folder-too-deep message, "-72" the empty-folder message,
            // and "-5" the generic prep error. Each case throws as a 500.
            int result = int.Parse(prepResultStr);

            if (result < 0)
            {
                Log.ErrorFormat("ThrowIfDownloadPrepError() error: {0} {1}", result, xmlString);
                switch (result) 
                {
                    case -72:
                        throw new ODataException(HttpStatusCode.InternalServerError,
                            String.Format("ErrorCode:{0} The folder that you attempted to download is empty. You can't download empty folders.", result));
                    case -70:
                        throw new ODataException(HttpStatusCode.InternalServerError,
                            String.Format(
                                "ErrorCode:{0} The folder structure that you tried to download is too deep to be supported by most operating systems. Please drill down and download at a deeper level or shorten the names of your folders and files.",
                                result));
                    default:
                        throw new ODataException(HttpStatusCode.InternalServerError,
                            String.Format("ErrorCode:{0} There was an error preparing your download.", result));
                }
            }
        }

        /// <summary>
        /// Mutates responseObject in place. It calls PrepareUri to obtain an upload id, then adds
        /// that id to ChunkUri and FinishUri and re-signs both. It returns false when preparation
        /// fails without an X-SF-Error header.
        /// </summary>
        public async Task<bool> ProcessUploadRequestAsync(UploadSpecification responseObject,
            HttpRequestHeaders headers, CookieContainer cookies)
        {
            var result = string.Empty;
            var requestHeaderValue = string.Empty;

            // The handler uses a proxy only when OnPremise supplies one, and it shares the
            // caller's cookie container.
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                Proxy = OnPremise.GetProxyObject(),
                UseProxy = OnPremise.GetProxyObject() != null,
                CookieContainer = cookies
            });
            // Marks the call as coming from the proxy, as in SendToMeldaRixAsync, so an incoming
            // X-SFAPI-Proxy header is refused.
            client.DefaultRequestHeaders.Add("X-SFAPI-Proxy", "proxyUrl");

            // Unlike SendToMeldaRixAsync, AllowAllSfHeaders is not consulted here, so only
            // "X-SFAPI" headers are forwarded.
            foreach (var h in headers)
            {
                
                if (h.Key.StartsWith("X-SFAPI"))
                {
                    if (h.Key.Equals("X-SFAPI-Proxy"))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest,
                        "Request contains X-SFAPI-Proxy header - cannot reprocess");
                    }
                    client.DefaultRequestHeaders.Add(h.Key, h.Value.FirstOrDefault());
                }
            }

            // responseObject is the data model built by the proxy. Does not contain the uploadid yet, which
            // is why we're doing all of this
            if (null != responseObject.PrepareUri)
            {
                // The prepare URI is re-signed before the GET, and the signed form is stored back
                // on responseObject.
                responseObject.PrepareUri = GetSignedUploadUri(responseObject.PrepareUri);
                HttpResponseMessage response = await client.GetAsync(responseObject.PrepareUri);

                //populate both the string and object results
                requestHeaderValue = await response.Content.ReadAsStringAsync();

                // Success needs both a 2xx status and a non-empty body; that body is taken as the
                // upload id.
                if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(requestHeaderValue))
                {
                    result = requestHeaderValue;
                }
                else
                {
                    // When the backend sends X-SF-Error, its first value becomes the message of a
                    // plain Exception instead of a false return.
                    if (response.Headers.Contains("X-SF-Error"))
                    {
                        IEnumerable<string> header;
                        if (response.Headers.TryGetValues("X-SF-Error", out header))
                        {
                            throw new Exception(header.First());
                        }
                    }
                    Log.ErrorFormat("ProcessUploadRequestAsync() upload-threaded-1 request failed. {0}", requestHeaderValue);
                    return false;
                }
            }

            // We should now have an uploadid. If there's a ChunkUri in the Upload Specification, add the
            // uploadid to the Chunk URI and then sign it
            if (null != responseObject.ChunkUri)
            {
                // If PrepareUri was null, result is still empty here, so "uploadid" is appended
                // with an empty value.
                responseObject.ChunkUri = ProxyServiceHelpers.AppendQueryParameter(responseObject.ChunkUri, "uploadid", result);
                responseObject.ChunkUri = GetSignedUploadUri(responseObject.ChunkUri);
            }

            // Update the FinishUri similarly
            if (null != responseObject.FinishUri)
            {
                responseObject.FinishUri = ProxyServiceHelpers.AppendQueryParameter(responseObject.FinishUri, "uploadid", result);

                // This will remove baseappurl from the Finish URI before we apply the signature for troubleshooting reasons.
                // Including this in the Finish URI is unnecessary as it's included in the finish request body, and we want the client to
                // be able to be able to debug Finish calls.
                responseObject.FinishUri = ProxyServiceHelpers.RemoveQueryParameter(responseObject.FinishUri, "baseappurl");

                // Signing comes last, after baseappurl is removed, so the signature matches the
                // query the client will send.
                responseObject.FinishUri = GetSignedUploadUri(responseObject.FinishUri);

            }

            return true;
        }

        /// <summary>
        /// Drops any existing "h" and treats a present "s" parameter as a remote request. It
        /// adjusts the query through StorageCenterHelper and URL-decodes each value, then appends a
        /// new "h" computed over path plus query.
        /// </summary>
        private static Uri GetSignedUploadUri(Uri uri)
        {
            var queryParams = uri.ParseQueryString();
            queryParams.Remove("h");

            var isRemoteRequest = false;
            if (queryParams.Get("s") != null)
            {
                isRemoteRequest = true;
            }

            queryParams = StorageCenterHelper.GetTweakedUploadQueryParams(queryParams, isRemoteRequest);

            foreach (string key in queryParams.AllKeys)
            {
                queryParams[key] = HttpUtility.UrlDecode(queryParams[key]);
            }

            var partialUri = uri.GetLeftPart(UriPartial.Path);
            // The same string form of queryParams is used for the signed text and for the returned
            // URI, so the two match. "h" is added after signing and therefore is not part of the
            // signed text.
            queryParams["h"] = ProxyServiceHelpers.Sign($"{partialUri}?{queryParams}");
            return new Uri($"{partialUri}?{queryParams}");
        }

        #endregion

        #region Share Signature Augmentation

        /// <summary>
        /// GET validates the incoming signature against one regenerated from the backend share.
        /// POST and PATCH regenerate the signature and PATCH it onto the backend share. Any other
        /// method returns the share unchanged.
        /// </summary>
        private async Task<Share> ProcessShareObjectAsync(
            Share share, HttpRequestHeaders headers, CookieContainer cookieJar, string method)
        {
            Log.DebugFormat("ProcessShareObjectAsync() share ID: {0}, {1}", share.Id, method);
            Share newShare = null;
            string generatedSignature = null;

            switch (method)
            {
                case "GET":
                    // expand=Creator to get creatorId
                    newShare = await GetShareAsync(share.AliasID, headers, cookieJar, expand: "$expand=Creator");
                    // Without an expanded Creator, no validation happens; the signature from the
                    // first fetch is copied onto the share below.
                    if (newShare.Creator != null)
                    {
                        var creatorId = newShare.Creator.Id;
                        // The second fetch is by share.Id, made as the creator, with Items, Parent
                        // and Recipients expanded. The signature is generated from these fields.
                        newShare = await GetShareAsync(share.Id, headers, cookieJar, expand: "$expand=Items,Parent,Recipients", creatorId: creatorId);
                        generatedSignature = ShareHelper.GenerateShareSignature(newShare);
                        // validate signature
                        newShare = ValidateShareSignature(share, generatedSignature);
                        if (newShare == null)
                        {
                            throw new ODataException(HttpStatusCode.InternalServerError,
                                "Share Signature validation failed.");
                        }
                    }
                    break;
                case "POST":
                case "PATCH":
                    // Hitting this will always be an inconsistent state.  We would be updating a share that the client
                    // is intentionally not providing a signature for, in which case we wouldn't be able to generate a valid one.  (PATCH is not currently used.)
                    newShare = await GetShareAsync(share.Id, headers, cookieJar, expand: "$expand=Items,Parent,Recipients");
                    generatedSignature = ShareHelper.GenerateShareSignature(newShare);
                    newShare = await UpdateShareSignatureAsync(newShare, generatedSignature, headers, cookieJar);
                    if (newShare == null)
                    {
                        throw new ODataException(HttpStatusCode.InternalServerError,
                            "Failed to patch Share Signature.");
                    }
                    break;
            }

            // Make sure we update the return with the signature
            if (newShare != null)
            {
                // Copies the resulting signature onto the caller's share object, which is the one
                // returned.
                share.Signature = newShare.Signature;
            }

            Log.DebugFormat("ProcessShareObjectAsync() updated signature: {0}", share.Signature);
            return share;
        }

        /// <summary>
        /// Acts only on POST. The share is looked up as its creator, and the regenerated signature
        /// is PATCHed as that creator. The alias is returned unchanged, and the patched share is
        /// used only for the null check.
        /// </summary>
        public async Task<ShareAlias> ProcessShareAliasObjectAsync(ShareAlias shareAlias, HttpRequestHeaders headers, CookieContainer cookieJar, string method)
        {
            if (method != "POST")
            {
                // do nothing as custom share is being updated
                return shareAlias;
            }
            Log.DebugFormat("ProcessShareAliasObjectAsync() share alias ID: {0}", shareAlias.Id);
            // Retrieve custom share with creator id.
            Share share = await GetShareAsync(shareAlias.Id, headers, cookieJar, expand: "$expand=Creator");
            // Creator must be present here; the first fetch expands it for this purpose.
            var creatorId = share.Creator.Id;
            // Retrieve full share object including expanded fields.
            share = await GetShareAsync(share.Id, headers, cookieJar, expand: "$expand=Items,Parent,Recipients", creatorId: creatorId);
            Log.DebugFormat("ProcessShareAliasObjectAsync() current signature: {0}", share.Signature);
            // Generate signature based on custom share.
            var generatedSignature = ShareHelper.GenerateShareSignature(share);
            // Patch share with generated signature.
            share = await UpdateShareSignatureAsync(share, generatedSignature, headers, cookieJar, creatorId);
            if (share == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Failed to patch Share Signature.");
            }
            Log.DebugFormat("ProcessShareAliasObjectAsync() updated signature: {0}", share.Signature);
            return shareAlias;
        }

        /// <summary>
        /// expand travels as uriparams, so SendToMeldaRixAsync encrypts it. creatorId becomes the
        /// zuid, and when it is null the current user's id is used instead.
        /// </summary>
        public async Task<Share> GetShareAsync(string id, HttpRequestHeaders headers, CookieContainer cookieJar, string expand = null, string creatorId = null)
        {
            Share newShare = null;
            HttpWebResponse webResponse;
            try
            {
                string requestUrl = $"/Shares({id})";
                webResponse = await SendToMeldaRixAsync(System.Net.Http.HttpMethod.Get.Method, requestUrl, uriparams: expand, headers: headers,
                    cookieJar: cookieJar, body: null, zuid: creatorId);

                var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
                if (webResponse.ContentType != null)
                {
                    var result = await formatter.ReadFromStreamAsync(typeof(Share), webResponse.GetResponseStream(), null, null);
                    newShare = result as Share;
                }

                // This ODataException is not a WebException, so it is not caught below and
                // propagates as it is.
                if (newShare == null)
                {
                    throw new ODataException(HttpStatusCode.InternalServerError,
                        $"Failed to retrieve information for Share({id}).");
                }
            }
            catch (WebException wex)
            {
                // An error status arrives as a WebException; its response is kept so the status
                // check below throws with the backend's status.
                webResponse = wex.Response as HttpWebResponse;
            }
            if (webResponse == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Unable to connect to remote server.");
            }
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new ODataException(webResponse.StatusCode, webResponse.StatusDescription);
            }
            webResponse.Close();
            return newShare;
        }

        /// <summary>
        /// Clears Items and ShareAccessRight and sets Signature on the caller's share object before
        /// sending it as the PATCH body. Those changes stay on that object after the call.
        /// </summary>
        private async Task<Share> UpdateShareSignatureAsync(Share share, string signature, 
            HttpRequestHeaders headers, CookieContainer cookieJar, string creatorId = null)
        {
            Share newShare = null;
            HttpWebResponse webResponse;
            try
            {
                Log.DebugFormat("UpdateShareSignatureAsync() share ID: {0}", share.Id);
                string requestUrl = $"/Shares({share.Id})";
                share.Items = null;
                share.ShareAccessRight = null;
                share.Signature = signature;
                webResponse = await SendToMeldaRixAsync("PATCH", requestUrl, headers: headers,
                    cookieJar: cookieJar, body: share, zuid: creatorId);

                var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
                if (webResponse.ContentType != null)
                {
                    var result = await formatter.ReadFromStreamAsync(typeof(Share), webResponse.GetResponseStream(), null, null);
                    newShare = result as Share;
                    // The share read back is passed through _proxyToSf. Without a content type,
                    // newShare stays null, and callers treat that as a failed patch.
                    newShare.Accept(_proxyToSf, "/Share");
                }
            }
            catch (WebException wex)
            {
                webResponse = wex.Response as HttpWebResponse;
            }
            if (webResponse == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "Unable to connect to remote server.");
            }
            if (webResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new ODataException(webResponse.StatusCode, webResponse.StatusDescription);
            }
            webResponse.Close();
            return newShare;
        }

        public Share ValidateShareSignature(Share share, string signature)
        {
            // When ValidateShareSignatures is off, the share is always returned, whatever its
            // signature.
            if (Configuration.ValidateShareSignatures && share.Signature != signature)
            {
                Log.ErrorFormat("ValidateShareSignature() Invalid signature for share ID: {0}", share.Id);
                return null;
            }
            return share;
        }
        #endregion

        #region Singleton
        /// <summary>
        /// Both visitors use the key from OnPremise.GetMetaEncryptionKey. When no auth service is
        /// given, a new MeldaRixAuthService supplies the API base URL.
        /// </summary>
        private ProxyBackendProcessing(IMeldaRixAuthService meldaRixAuthService = null)
        {
            var critical = OnPremise.GetMetaEncryptionKey();
            _proxyToSf = new ODataProxyVisitor(false, critical, ProxyServiceHelpers.BlackList);
            _sfToProxy = new ODataProxyVisitor(true,
                critical, ProxyServiceHelpers.BlackList);
            meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService();
            MeldaRixUrl = meldaRixAuthService.GetMeldaRixV3ApiBaseUrl();
        }

        /// <summary>
        /// volatile, so the unlocked first check in GetInstance sees a fully constructed instance.
        /// </summary>
        private static volatile ProxyBackendProcessing Instance = null;

        private static object synchronize = new Object();

        /// <summary>
        /// The auth service argument matters only on the call that creates the instance; later
        /// calls ignore it.
        /// </summary>
        public static ProxyBackendProcessing GetInstance(IMeldaRixAuthService meldaRixAuthService = null)
        {
            if (Instance == null)
            {
                lock (synchronize)
                {
                    if (Instance == null)
                    {
                        Instance = new ProxyBackendProcessing(meldaRixAuthService);
                    }
                }
            }

            return Instance;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Looks the user up in order: the username cache, then the session found through the
        /// "ProxyService_AuthId" cookie, then an Active Directory email lookup followed by a Users
        /// query with "$select=Id". It needs HttpContext.Current and caches any id it finds.
        /// </summary>
        public static async Task<string> GetZoneUserIdAsync()
        {
            var context = HttpContext.Current;
            string id = string.Empty;
            string emailAddress = string.Empty;
            HttpCookie myCookie = context.Request.Cookies["ProxyService_AuthId"];
            var username = Auth.CurrentUsername;
            id = ProxyCacheProvider.Get<string>(username);

            if (!string.IsNullOrEmpty(id)) return id;

            if (myCookie != null)
            {
                var token = myCookie.Value;
                // The cookie value is a key into the ASP.NET cache. Only a SessionCookieAttribute
                // stored there yields an id.
                if (!string.IsNullOrEmpty(token) && HttpContext.Current.Cache[token] != null)
                {
                    if (HttpContext.Current.Cache[token] is SessionCookieAttribute item)
                        id = item.ZoneUserId;
                }
            }

            if (string.IsNullOrEmpty(id))
            {
                // Failure to resolve the user's email address ends the lookup with a 403.
                if (!OnPremise.GetEmailIdFromADContext(out emailAddress, username, false))
                {
                    Log.ErrorFormat("GetZoneUserIdAsync() Failed to acquire email address. If the user account is in a different domain from the StorageZones Controller, check the Active Directory access configuration in the StorageZones Controller.");
                    throw new ODataException(HttpStatusCode.Forbidden,
                        $"Failed to get email address from Active Directory.");
                }


                using (var service = new SfApiRequest<User>("Users", System.Net.Http.HttpMethod.Get,null,null))
                {
                    service.AddParam("emailaddress", emailAddress);
                    service.AddParam("$select", "Id");

                    // The auth cookie is taken from the response cookies of the current request,
                    // when one is already set there, and attached to the Users query.
                    var myAuthCookie = context.Response.Cookies.AllKeys.Contains("SFAPI_AuthId")
                        ? context.Response.Cookies["SFAPI_AuthId"]
                        : null;
                    if (myAuthCookie != null)
                    {
                        service.AddCookie(myAuthCookie);
                    }

                    var entity = await service.SendAsync();
                    id = entity.Id;
                    Log.DebugFormat("GetZoneUserIdAsync() zuid: {0}", id);
                }
            }
            // An empty id after every step throws a 404 naming the email address, which is empty
            // if the AD step did not run.
            if (string.IsNullOrEmpty(id))
            {
                throw new ODataException(HttpStatusCode.NotFound,
                    $"Could not retrieve the MeldaRix user for email address [{emailAddress}].");
            }
            // Ids found through the cookie or the Users query are cached as well, so later calls
            // for this username return at the first check.
            ProxyCacheProvider.Set(username, id);
            return id;
        }

        #endregion
    }
}
