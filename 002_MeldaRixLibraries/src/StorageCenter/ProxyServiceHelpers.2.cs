/*
 * Signs URLs with an HMAC-SHA256 of their path and query, sends blocking GET, POST and PATCH
 * requests through a caller-supplied HttpClient, and builds a web proxy from configuration. All
 * three request methods read one static URL, so SetUrl must be called first, and a call from any
 * instance changes the target for every caller. Each request waits on its task's Result.
 */
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Convert = System.Convert;
using Encoding = System.Text.Encoding;

namespace MeldaRix.Libraries.StorageCenter
{
    public class ProxyServiceHelpers : IProxyServiceHelpers
    {
        /// <summary>
        /// Static and shared by all instances and both static request methods; empty until SetUrl
        /// runs.
        /// </summary>
        private static string URL = string.Empty;
        /// <summary>
        /// Signs and url encodes the string uri
        /// </summary>
        /// <param name="uri">uri to sign</param>
        /// <param name="urlencode">To URL encode or not</param>
        /// <returns></returns>

        public static string GetSignedUrl(string uri, bool urlencode)
        {
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, string.Format("StorageCenter.ProxyServiceHelpers::GetSignedUrl({0}): {1}", urlencode, uri));

            string newUri = uri;

            if (uri.IndexOf("&h=") >= 0)
            {
                newUri = uri.Substring(0, uri.IndexOf("&h="));
            }

            string signedString = Sign(newUri);

            // The Base64 signature can contain '+', '/' and '=', which urlencode escapes for use
            // inside a query string.
            newUri = newUri + "&h=" + (urlencode ? HttpUtility.UrlEncode(signedString) : signedString);
            return newUri;
        }

        /// <summary>
        /// Signs the uri string
        /// </summary>
        /// <param name="uri">uri to sign</param>
        /// <returns></returns>
        public static string Sign(string uri)
        {
            Uri uriObj = new Uri(uri);
            // Only the path and query are signed, so the scheme and host do not change the
            // signature; a relative uri makes the Uri constructor throw.
            string sig = uriObj.PathAndQuery;

            // The zone secret is Base64-decoded to form the key, so a secret that is not valid
            // Base64 throws a FormatException.
            HMACSHA256 hmac = new HMACSHA256(Convert.FromBase64String(OnPremise.GetZoneSecret()));
            return Convert.ToBase64String(hmac.ComputeHash(new UTF8Encoding().GetBytes(sig)));
        }
        /// <summary>
        /// Sets the URL
        /// </summary>
        /// <param name="uri"></param>
        public void SetUrl(string uri)
        {
            URL = uri;
        }
        /// <summary>
        /// Returns the HttpResponseMessage for the Get Request
        /// </summary>
        /// <param name="client"></param>
        /// <param name="uriparams"></param>
        /// <returns></returns>
        public HttpResponseMessage GetRequest(HttpClient client, string uriparams = null)
        {
            string uri = string.IsNullOrEmpty(uriparams) ? URL : string.Format("{0}?{1}", URL, uriparams);
            return client.GetAsync(uri).Result;
        }

        /// <summary>
        /// Returns the HttpResponseMessage for the Post Request
        /// </summary>
        /// <param name="client"></param>
        /// <param name="uriparams"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static HttpResponseMessage PostRequest<T>(HttpClient client, string uriparams, T body)
        {
            string uri = URL + (!string.IsNullOrEmpty(uriparams) ? "?" + uriparams : "");
            return client.PostAsJsonAsync(uri, body).Result;
        }

        /// <summary>
        /// Returns the HttpResponseMessage for the Patch Request
        /// </summary>
        /// <param name="client"></param>
        /// <param name="uriparams"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static HttpResponseMessage PatchRequest<T>(HttpClient client, string uriparams, T body)
        {
            string uri = URL + (!string.IsNullOrEmpty(uriparams) ? "?" + uriparams : "");
            // Serializes by the runtime type of body, so a null body throws here.
            var content = new ObjectContent(body.GetType(), body, new JsonMediaTypeFormatter());

            var request = new HttpRequestMessage(new HttpMethod("PATCH"), uri) { Content = content };
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Returns the WebProxy object for making web api requests
        /// </summary>
        /// <returns></returns>
        public IWebProxy GetProxyObject()
        {
            IWebProxy proxy = null;
            // Returns null when no proxy is configured, and also when building it fails, so
            // callers cannot tell the two cases apart.
            if (OnPremise.IsProxyConfigured())
            {
                try
                {
                    HttpProxyConfiguration proxyConfig = V6Config.Get<StorageCenterOptions>().Proxy;
                    NetworkCredential proxyCredCache;
                    // DefaultIfNCT uses the process's network credentials. The other two accepted
                    // types decrypt the stored password. Any other type throws, and the catch
                    // below logs it and returns null.
                    switch (proxyConfig.AuthType)
                    {
                        case HttpProxyAuthType.DefaultIfNCT:
                            proxyCredCache = CredentialCache.DefaultNetworkCredentials;
                            break;
                        case HttpProxyAuthType.BasicInConfig:
                        case HttpProxyAuthType.SpecificCredentials:
                            proxyCredCache = new NetworkCredential(proxyConfig.UserName, PlatformEncryption.UnprotectBase64(proxyConfig.Password), proxyConfig.Domain);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("AuthType");
                    }

                    // The semicolon-separated bypass list drops empty entries, and a null list
                    // stays null.
                    var proxyBypassList = proxyConfig.BypassList?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // The address and port are joined as "address:port".
                    proxy = new WebProxy($"{proxyConfig.Address}:{proxyConfig.Port}", proxyConfig.BypassOnLocal, proxyBypassList, proxyCredCache);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("OnPremise.GetProxyObject() Exception: {0}", ex));
                }
            }
            return proxy;
        }
    }
}
