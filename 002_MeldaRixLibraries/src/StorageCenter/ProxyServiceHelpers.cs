using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.StorageCenter.Common;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// the purpose of this class is to encapsualte common web service calls
    /// for use by other .NET applications.
    /// </summary>
    public class ProxyServiceHelpers: IProxyServiceHelpers 
    {
        private static string URL = String.Empty;

        /// <summary>
        /// This method returns the hashed version of the zone specfic against the input URL
        /// </summary>
        /// <param name="uri">request URL</param>
        /// <param name="urlencode">to required URL encoding or not</param>
        /// <returns></returns>
        public static string GetSignedUrl(string uri, bool urlencode)
        {
            // Keep the log on this line: it records the address before signing, without the hash.
            LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, String.Format("StorageCenter.ProxyServiceHelpers::GetSignedUrl({0}): {1}", urlencode, uri));

            string retval_url = uri;

            // Everything from the first "&h=" onward is dropped, so signing an already signed URL
            // replaces the old hash instead of signing it. Any parameters after that hash are lost
            // too.
            if (uri.IndexOf("&h=") >= 0)
            {
                retval_url = uri.Substring(0, uri.IndexOf("&h="));
            }

            string h = Sign(retval_url);
            // Base64 output can contain '+', '/' and '=', so pass urlencode when the result goes
            // into a query string unescaped.
            retval_url = retval_url + "&h=" + (urlencode ? System.Web.HttpUtility.UrlEncode(h) : h);
            return retval_url;
        }

        /// <summary>
        /// Decrypts a value that this zone encrypted with its metadata key before it went to the cloud (the
        /// inverse of EncryptAES(value, GetEncryptionKey(), true)); a value that does not decrypt is returned as it is.
        /// </summary>
        public static string DecryptString(string encryptedString)
        {
            return EncryptAES(encryptedString, GetEncryptionKey(), false);
        }

        /// <summary>
        /// Lower-case names of the extra OData properties that carry names and are encrypted like item names; read
        /// from the "ProxyPropertyBlackList" setting (comma separated).
        /// </summary>
        public static List<string> BlackList
        {
            get
            {
                return Configuration.Get("ProxyPropertyBlackList", string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim().ToLowerInvariant()).ToList();
            }
        }

        /// <summary>
        /// The metadata key (OnPremise.GetMetaEncryptionKey).
        /// </summary>
        public static string GetEncryptionKey()
        {
            return OnPremise.GetMetaEncryptionKey();
        }

        /// <summary>
        /// encrypt: AES of value with key, Base64 (EncryptionService); otherwise the reverse. Empty stays empty; a value that
        /// does not decrypt (it was never encrypted) is returned as it is.
        /// </summary>
        public static string EncryptAES(string value, string key, bool encrypt)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var service = MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance;
            if (encrypt)
            {
                return service.EncryptToBase64(value, key);
            }
            try
            {
                return service.DecryptFromBase64(value, key);
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is MeldaRix.Libraries.Exceptions.EncryptionException)
            {
                return value;
            }
        }

        /// <summary>
        /// The query string as one encrypted value "encparams=..." (Utils.EncryptQueryParameter with this zone's secret);
        /// urlencode escapes the value for use in a URL.
        /// </summary>
        public static string EncryptUriString(string query, bool urlencode = false)
        {
            if (string.IsNullOrEmpty(query))
            {
                return string.Empty;
            }
            var value = Utils.EncryptQueryParameter(query, OnPremise.GetZoneSecret(), OnPremise.GetZoneID(), true).Substring("encparams=".Length);
            return "encparams=" + (urlencode ? Uri.EscapeDataString(value) : value);
        }

        /// <summary>
        /// The parameters as one encrypted "encparams" parameter.
        /// </summary>
        public static NameValueCollection EncryptUriParams(NameValueCollection parameters, bool urlencode)
        {
            var query = string.Join("&", parameters.AllKeys.Where(k => k != null).Select(k => k + "=" + HttpUtility.UrlEncode(parameters[k])));
            return HttpUtility.ParseQueryString(EncryptUriString(query, urlencode));
        }

        /// <summary>
        /// encrypt: the URI's query becomes one "encparams" parameter; otherwise an "encparams" query is decrypted back
        /// into plain parameters. A URI without a query is returned as it is.
        /// </summary>
        public static Uri EncryptUri(Uri uri, bool encrypt)
        {
            if (uri == null || string.IsNullOrEmpty(uri.Query) || uri.Query == "?")
            {
                return uri;
            }
            var builder = new UriBuilder(uri);
            var query = uri.Query.TrimStart('?');
            var parameters = HttpUtility.ParseQueryString(query);
            if (encrypt == (parameters["encparams"] != null))
            {
                return uri;
            }
            builder.Query = encrypt ? EncryptUriString(query, true) : Utils.GetDecryptedEncParamsString(parameters, false);
            return builder.Uri;
        }

        /// <summary>
        /// Each value encrypted (or decrypted) with the metadata key; the keys stay as they are.
        /// </summary>
        public static Dictionary<string, string> EncryptStringDictionary(Dictionary<string, string> values, bool encrypt)
        {
            if (values == null)
            {
                return null;
            }
            var key = GetEncryptionKey();
            return values.ToDictionary(p => p.Key, p => EncryptAES(p.Value, key, encrypt));
        }

        /// <summary>
        /// The storage center's own address (StorageCenterUrl), without a trailing slash.
        /// </summary>
        public static string getStorageCenterUrl()
        {
            return (V6Config.Get<StorageCenterOptions>().StorageCenterUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// The query part of a URL (after '?'), "" when there is none.
        /// </summary>
        public static string GetQueryString(string url)
        {
            var index = url?.IndexOf('?') ?? -1;
            return index < 0 ? string.Empty : url.Substring(index + 1);
        }

        /// <summary>
        /// The URI with name=value added to its query.
        /// </summary>
        public static Uri AppendQueryParameter(Uri uri, string name, string value)
        {
            var builder = new UriBuilder(uri);
            var query = builder.Query.TrimStart('?');
            builder.Query = (query.Length > 0 ? query + "&" : "") + name + "=" + Uri.EscapeDataString(value ?? string.Empty);
            return builder.Uri;
        }

        /// <summary>
        /// The URI without the query parameter name (any case).
        /// </summary>
        public static Uri RemoveQueryParameter(Uri uri, string name)
        {
            var builder = new UriBuilder(uri);
            builder.Query = string.Join("&", builder.Query.TrimStart('?').Split('&')
                .Where(p => p.Length > 0 && !p.Split('=')[0].Equals(name, StringComparison.OrdinalIgnoreCase)));
            return builder.Uri;
        }

        /// <summary>
        /// POSTs body (contentType) to url and returns the response text; timeout in milliseconds.
        /// </summary>
        public static string SendRequest(string url, string body, string contentType, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Timeout = timeout;
            request.Proxy = OnPremise.GetProxyObject() ?? request.Proxy;
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// GETs url and drops the answer (send and forget).
        /// </summary>
        public static async Task SendOnlyAsync(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = OnPremise.GetProxyObject() ?? request.Proxy;
            using (await request.GetResponseAsync().ConfigureAwait(false))
            {
            }
        }

        public static string Sign(string uri) //sign path and query only. uri may contain scheme/authority but we will grab just path and query for signing. 
        {
            var uriBuilder = new Uri(uri);
            var data = uriBuilder.PathAndQuery;
            // The zone secret must be valid Base64 or FromBase64String throws FormatException.
            var token = System.Convert.FromBase64String(OnPremise.GetZoneSecret());
            var hmacsha256 = new HMACSHA256(token);
            return Convert.ToBase64String(hmacsha256.ComputeHash(new UTF8Encoding().GetBytes(data)));
        }

        /// <summary>
        /// URL is static, so this sets the endpoint for every instance and for the static
        /// PostRequest and PatchRequest.
        /// </summary>
        public void SetUrl(string uri)
        {
            URL = uri;
        }

        public HttpResponseMessage GetRequest(HttpClient client, string uriparams = null)
        {
            // A null or empty uriparams sends the request to URL with no query string.
            var EndpointUri = string.IsNullOrEmpty(uriparams) ? URL : String.Format("{0}?{1}", URL, uriparams);
            return client.GetAsync(EndpointUri).Result;
        }
        public static HttpResponseMessage PostRequest<T>(HttpClient client, string uriparams, T body)
        {
            var EndpointUri = URL + (string.IsNullOrEmpty(uriparams) ? "" : "?" + uriparams);
            return client.PostAsJsonAsync<T>(EndpointUri, body).Result;
        }

        public static HttpResponseMessage PatchRequest<T>(HttpClient client, string uriparams, T body)
        {
            var EndpointUri = URL + (string.IsNullOrEmpty(uriparams) ? "" : "?" + uriparams);
            // The body's runtime type picks the serializer, so a null body throws here.
            var Content = new ObjectContent(body.GetType(), body, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            // HttpClient on .NET Framework 4.8 has no PATCH helper, so the method is built by
            // name.
            HttpRequestMessage obj = new HttpRequestMessage(new HttpMethod("PATCH"), EndpointUri);
            obj.Content = Content;
            var response = client.SendAsync(obj);
            return response.Result;
        }

        /// <summary>
        /// return a proxy object if one is defined in webconfig... This is necessary because the HttpClient
        /// webmethod within the add item will not inherit out proxy setting from the .config. It needs to be set 
        /// explicitely when calling HttpClient.PostAsync or HttpClient.SetAsync
        /// 
        /// NOTE: other addtional customization to proxy behavior can be found at the url below
        /// 
        /// https://msdn.microsoft.com/en-us/library/system.net.httpclient%28v=vs.110%29.aspx?cs-save-lang=1&cs-lang=csharp#code-snippet-3
        /// 
        /// </summary>
        /// <returns></returns>
        public IWebProxy GetProxyObject()
        {
            // Null means no explicit proxy. This is returned when no proxy is configured and also
            // when building one fails.
            IWebProxy webpProxy = null;

            if (OnPremise.IsProxyConfigured())
            {
                try
                {
                    StorageCenterOptions options = V6Config.Get<StorageCenterOptions>();
                    HttpProxyConfiguration proxyConfig = options.Proxy;

                    ICredentials proxyCreds = CreateProxyCredentials(
                        proxyConfig.AuthType,
                        proxyConfig.UserName,
                        proxyConfig.Domain,
                        () => PlatformEncryption.UnprotectBase64(proxyConfig.Password));

                    // Entries are separated by ';' and empty ones are dropped. A null list stays
                    // null.
                    string[] bypassAddresses = proxyConfig.BypassList?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    webpProxy = new WebProxy(String.Format("{0}:{1}", proxyConfig.Address, proxyConfig.Port), proxyConfig.BypassOnLocal, bypassAddresses, proxyCreds);
                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogLevel.High, LogMessageType.Error, String.Format("OnPremise.GetProxyObject() Exception: {0}", ex));
                }
            }

            return webpProxy;
        }

        internal static ICredentials CreateProxyCredentials(
            HttpProxyAuthType authType,
            string username,
            string domain,
            Func<string> getPassword)
        {
            // An unknown auth type throws. GetProxyObject catches and logs that, then returns no
            // proxy.
            switch (authType)
            {
                case HttpProxyAuthType.None:
                    return null;

                case HttpProxyAuthType.Basic:
                case HttpProxyAuthType.NTLM:
                    return new NetworkCredential(username, getPassword(), domain);

                default:
                    throw new ArgumentOutOfRangeException(nameof(authType));
            }
        }
    }
}
