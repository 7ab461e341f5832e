/*
 * An ASP.NET Web Forms page that relays upload-related calls from the proxy to the remote MeldaRix
 * service, chosen by the "op" query parameter. Page_Load rejects a request that fails
 * ValidateRequest with a 403 and makes sure the shared auth service exists. It then either
 * registers UploadCompleteAsync as a page async task or fires the upload log call.
 * UploadCompleteAsync encrypts the names in the upload notification and forwards it as XML to the
 * remote storagecenter.aspx. If the reply names a share, it re-signs that share through the V3 API
 * via SendToMeldaRixAsync before writing the reply back. Both handled operations end the response
 * themselves.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web;
using System.Web.UI;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;
using LogManager = log4net.LogManager;
using Newtonsoft.Json;
using StorageCenter.Api.Proxy.Server.Utility;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using static MeldaRix.Libraries.StorageCenter.OnPremise;
using static MeldaRix.Libraries.StorageCenter.ProxyServiceHelpers;

namespace StorageCenter.Api.Proxy.Server.rest
{
    public partial class storagecenter : System.Web.UI.Page
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (storagecenter));
        /// <summary>
        /// This static field is shared by all requests and all instances of the page. It is created
        /// on first use and reused afterwards.
        /// </summary>
        private static IMeldaRixAuthService _meldaRixAuthService = null;

        private static void SetMeldaRixAuthService()
        {
            _meldaRixAuthService = _meldaRixAuthService ??
                                    new MeldaRixAuthService(proxyServiceHelpers: null);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Response.End stops the page here, so nothing below runs for a rejected request.
            if (!ValidateRequest(Request.Url))
            {
                var encodedUrl = HttpUtility.UrlEncode(Request.Url.OriginalString);
                Log.Error("Bad hparam for URL: " + encodedUrl);
                HttpContext.Current.Response.StatusCode = (int) HttpStatusCode.Forbidden;
                HttpContext.Current.Response.End();
            }

            SetMeldaRixAuthService();
            var operation = Request.QueryString["op"];
            // Without an "op" parameter, the page does nothing more.
            if (operation == null)
                return;
            // The operation is lower-cased, so "UploadComplete" and "uploadcomplete" both select
            // the same case.
            operation = operation.ToLower();
            Log.DebugFormat("Page_Load() entry. operation={0}", operation);
            switch (operation)
            {
                case "uploadcomplete":
                    // Registered as a page async task so it runs before the page finishes and can
                    // await. (PageTask gives it in the form Mono's System.Web also has.)
                    RegisterAsyncTask(SCUtils.PageTask.Create(UploadCompleteAsync));
                    break;

                // "uploadloginit" and "uploadlogupdate" are handled identically: both are
                // forwarded to the remote server as-is, with encrypted query parameters.
                case "uploadloginit":
                case "uploadlogupdate":
                    UploadLogInitUpdate();
                    break;
            }
 
            Log.DebugFormat("Page_Load() exit. operation={0}", operation);

        }

        /// <summary>
        /// Files get their Filename encrypted, and folders get their Name encrypted and then
        /// recurse into their children. Any other item type is left untouched. For example, folder
        /// A holding file b.txt and folder C ends up with three encrypted names.
        /// </summary>
        private static void EncryptItem(object item)
        {
            if (item is ItemUpload)
            {
                (item as ItemUpload).Filename = ProxyServiceHelpers.EncryptAES(
                                                (item as ItemUpload).Filename,
                                                ProxyServiceHelpers.GetEncryptionKey(),
                                                true
                                                );
            }
            else if (item is ItemFolder)
            {
                var folder = item as ItemFolder;
                folder.Name = ProxyServiceHelpers.EncryptAES(folder.Name, ProxyServiceHelpers.GetEncryptionKey(), true);
                if (folder.Items != null)
                {
                    foreach (object eachItem in folder.Items)
                    {
                        EncryptItem(eachItem);
                    }
                }
            }
        }

        /// <summary>
        /// Called by the Upload SDK in the v3 API to finish the upload process, after the vroot 
        /// originated from the API call GET /Items(&lt;Folder ID&gt;)/Upload2.
        /// </summary>
        /// <returns></returns>
        private async Task UploadCompleteAsync()
        {
            // If anything below throws, this empty string is what the client receives.
            var response = string.Empty;
            try
            {
                var queryParams = GetQueryString(HttpContext.Current.Request.RawUrl);
                // The whole request body is read as the binary upload notification.
                var sfUploadNotification = MeldaRixUploadNotification.FromBytes(Request.BinaryRead(Request.TotalBytes), true);
                Log.DebugFormat("UploadCompleteAsync() uploadid: {0}", sfUploadNotification.UploadID);

                // Metadata values and item names are encrypted before the notification leaves the
                // proxy.
                sfUploadNotification.Metadata = ProxyServiceHelpers.EncryptStringDictionary(sfUploadNotification.Metadata, true);
                foreach (object item in sfUploadNotification.Items)
                {
                    EncryptItem(item);
                }
                var sfRequestContents = sfUploadNotification.ToXmlString();
                // Trimming the trailing slash avoids a doubled "//" before storagecenter.aspx. The
                // original query string is forwarded unchanged.
                var sfURL = _meldaRixAuthService.GetMeldaRixUrl().TrimEnd('/') + "/storagecenter.aspx?" + queryParams;
                var signedURL = ProxyServiceHelpers.GetSignedUrl(sfURL, true);

                response = ProxyServiceHelpers.SendRequest(signedURL, sfRequestContents, "text/xml", 900000); // Wait up to 15 minutes for server to ingest data.
                var sfUploadAcknowledgement =
                    MeldaRixUploadAcknowledgement.FromXmlString(response);

                // If the reply cannot be parsed as an acknowledgement, the server's raw reply is
                // written back as it is.
                if (sfUploadAcknowledgement != null)
                {
                    if (!string.IsNullOrEmpty(sfUploadAcknowledgement.ShareID))
                    {
                        Log.DebugFormat("UploadComplete() share ID: {0}", sfUploadAcknowledgement.ShareID);
                        // Failures while re-signing the share are only logged. The upload
                        // acknowledgement is still returned.
                        try
                        {
                            var existingShare = await GetExistingShareAsync(sfUploadAcknowledgement.ShareID);
                            string signature =
                                ShareHelper.GenerateShareSignature(existingShare);
                            await PatchShareSignatureAsync(existingShare, signature);
                        }
                        catch (Exception e)
                        {
                            Log.ErrorFormat("UploadCompleteAsync() exception: {0} {1}", e, e.StackTrace);
                        }
                    }
                    // Only the copy sent back to the client is decrypted. It then replaces the raw
                    // server reply.
                    DecryptFileNameIfEncrypted(sfUploadAcknowledgement);
                    response = sfUploadAcknowledgement.ToXmlString();
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("UploadCompleteAsync() exception {0} {1}", e, e.StackTrace);
            }

            // This runs on both success and failure, and ends the response.
            HttpContext.Current.Response.Write(response);
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Get a specific Share by it's id.
        /// </summary>
        /// <param name="shareId">The share id of the existing Share</param>
        /// <returns>The Share object from the API call GET /Shares(&lt;Share Id&gt;).</returns>
        public async Task<Share> GetExistingShareAsync(string shareId)
        {
            // "$expand" asks the service to return the share's Items, Parent and Recipients filled
            // in along with the share itself.
            var relativeUrl = $"/Shares({shareId})";
            var response = await SendToMeldaRixAsync("GET", relativeUrl, "$expand=Items,Parent,Recipients");
            var existingShare =
                await GlobalConfiguration.Configuration.Formatters.JsonFormatter.ReadFromStreamAsync(typeof(Share),
                    response.GetResponseStream(), null, null) as Share;
            // The web response is closed once the body has been read.
            response.Close();
            if (null == existingShare)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"Failed to retrieve information for Share[ID={shareId}].");
            }
            return existingShare;

        }

        /// <summary>
        /// Patch the Signature of the share.
        /// </summary>
        /// <param name="share">The Share to be updated.</param>
        /// <param name="signature">The signature of the share.</param>
        /// <returns>The updated share from the API call PATCH /Shares(&lt;Share ID&gt;).</returns>
        public async Task<Share> PatchShareSignatureAsync(Share share, string signature)
        {
            var relativeUrl = $"/Shares({share.Id})";
            // This changes the caller's Share object: Items is cleared so the PATCH body carries
            // no item list, only the share with its new Signature.
            share.Items = null;
            share.Signature = signature;
            var response = await SendToMeldaRixAsync("PATCH", relativeUrl, body: share);
            var sfUpdatedShare =
                await GlobalConfiguration.Configuration.Formatters.JsonFormatter.ReadFromStreamAsync(typeof(Share),
                    response.GetResponseStream(), null, null) as Share;
            response.Close();
            if (null == sfUpdatedShare)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Failed to update Share Signature.");
            }
            Log.DebugFormat("PatchShareSignatureAsync() response: {0}", sfUpdatedShare.Signature);
            return sfUpdatedShare;
        }

        /// <summary>
        /// Perform a request to the MeldaRix API container.
        /// </summary>
        /// <param name="method">The HTTP method for the request.</param>
        /// <param name="relativeUrl">[Optional] The relative url path from the authentication url.</param>
        /// <param name="uriparams">[Optional] The query params for the relative url parameter.</param>
        /// <param name="body">[Optional] The content payload.</param>
        /// <returns></returns>
        public async Task<HttpWebResponse> SendToMeldaRixAsync(string method, string relativeUrl = null, string uriparams = null, ODataObject body = null)
        {
            // The caller's parameters are encrypted, then zoneid and, when the page request had
            // one, an escaped zuid are appended. For example, "$expand=Items" with zuid "u1" gives
            // "<encrypted>&zoneid=<zone>&zuid=u1", and no parameters gives just
            // "zoneid=<zone>&zuid=u1".
            var encryptedUriParams = string.Empty;
            if (!string.IsNullOrEmpty(uriparams))
            {
                encryptedUriParams = ProxyServiceHelpers.EncryptUriString(uriparams, true);
            }
            encryptedUriParams += (string.IsNullOrEmpty(encryptedUriParams) ? "" : "&");
            encryptedUriParams += "zoneid=" + OnPremise.GetZoneID();
            encryptedUriParams += (string.IsNullOrEmpty(Request.QueryString["zuid"]) ? "" : "&zuid=" + Uri.EscapeDataString(Request.QueryString["zuid"]));
            // relativeUrl is URL-decoded before it is joined to the V3 base URL.
            var url = _meldaRixAuthService.GetMeldaRixV3ApiBaseUrl(null) + HttpUtility.UrlDecode(relativeUrl) + "?" + encryptedUriParams;

            url = ProxyServiceHelpers.GetSignedUrl(url, true);
            Log.DebugFormat("SendToMeldaRixAsync() {0} {1}", method, url);
            var sfRequest = WebRequest.CreateHttp(url);
            sfRequest.Method = method;
            sfRequest.Headers.Add("X-SFAPI-Proxy", "proxyUrl");
            sfRequest.Accept = "application/json";
            sfRequest.ContentType = "application/json";
            // When GetProxyObject returns null, the request's default proxy is kept.
            sfRequest.Proxy = GetProxyObject(true) ?? sfRequest.Proxy;
            var formatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;

            // A body is only sent for non-GET calls. It first passes through ODataProxyVisitor
            // with the metadata key and BlackList, then is written as JSON to the request stream.
            if ((body != null) && method != "GET")
            {
                var key = GetMetaEncryptionKey();
                var odataVisitor = new ODataProxyVisitor(true, key, ProxyServiceHelpers.BlackList);
                body.Accept(odataVisitor, "/ODataObject");

                await
                    formatter.WriteToStreamAsync(typeof (ODataObject), body, await sfRequest.GetRequestStreamAsync(), null, null);
            }
            else
            {
                // With no body, the content length is set to zero explicitly.
                sfRequest.ContentLength = 0;
            }

            // Redirects are not followed, so a 3xx reply reaches the status check below and is
            // rejected.
            sfRequest.AllowAutoRedirect = false;

            var webResponse = await sfRequest.GetResponseAsync() as HttpWebResponse;
            if (webResponse == null)
                throw new ODataException(HttpStatusCode.InternalServerError, "Unable to connect to remote server: " + sfRequest.RequestUri?.ToString());

            // Error statuses such as 404 already make GetResponseAsync throw a WebException. A
            // returned reply that is not 200, such as 302 or 204, becomes an ODataException
            // carrying that status.
            if (webResponse.StatusCode != HttpStatusCode.OK)
                throw new ODataException(webResponse.StatusCode, webResponse.StatusDescription);

            return webResponse;
        }

        private void UploadLogInitUpdate()
        {
            try
            {
                //FOR LOGGING ONLY MAKE A SEND AND FORGET ASYNC CALL - MUST NOT AWAIT THIS ASYNC FUNCTION.
                //if we call it with await, it would block X seconds on every 'log' io request. 
                //but we dont need the response body 
                Task.Factory.StartNew((state) =>
                {
                    // The HttpContext is passed in as state because the task runs on a pool
                    // thread, where HttpContext.Current is not available.
                    var context = (HttpContext) state;
                    var encryptedQueryString = ProxyServiceHelpers.EncryptUriParams(HttpUtility.ParseQueryString(context.Request.QueryString.ToString()), true).ToString();
                    var signedURL = ProxyServiceHelpers.GetSignedUrl(_meldaRixAuthService.GetMeldaRixUrl() + "/storagecenter.aspx?" + encryptedQueryString, true);
                    // The returned task is not awaited, so the remote reply and any failure of the
                    // send are not seen here.
                    ProxyServiceHelpers.SendOnlyAsync(signedURL).ConfigureAwait(false);
                }, HttpContext.Current);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("UploadLogInitUpdate() exception: {0} {1}", e, e.StackTrace);
            }
            // The client always gets an empty body at once, without waiting for the remote call.
            HttpContext.Current.Response.Write("");
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Only an acknowledgement with exactly one saved item has that item's filename decrypted.
        /// The item is cast to ItemUpload. With zero or several items, the names stay as the server
        /// returned them.
        /// </summary>
        private void DecryptFileNameIfEncrypted(MeldaRixUploadAcknowledgement sfUploadAcknowledgement)
        {
            if (sfUploadAcknowledgement.SavedItems != null 
                && sfUploadAcknowledgement.SavedItems.Items != null 
                && sfUploadAcknowledgement.SavedItems.Items.Length == 1)
            {
                var file = (ItemUpload)sfUploadAcknowledgement.SavedItems.Items[0];
                file.Filename = ProxyServiceHelpers.DecryptString(file.Filename);
            }
        }
    }
}
