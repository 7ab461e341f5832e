/*
 * Exposes the current ASP.NET Core request through a classic request-style interface: URL, query,
 * form, headers, cookies, body and client facts. Every member reads HttpContextWrapper.Current on
 * each access instead of holding a request. One instance therefore serves whichever request is
 * active, but it fails when no context is available. QueryString and Form are rebuilt as new
 * NameValueCollections on each read, so changes made to them do not reach the request.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Headers;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class CurrentHttpRequestWrapper : ICurrentHttpRequestWrapper
    {
        #region Implementation of ICurrentHttpRequestWrapper

        public Uri Url => new Uri(CurrentHttpRequest.GetEncodedUrl());
        public string ApplicationPath => CurrentHttpRequest.PathBase;

        public Uri UrlReferrer => CurrentHttpRequest.GetTypedHeaders().Referer;

        public string Origin => CurrentHttpRequest.Headers.Origin;

        public NameValueCollection QueryString
        {
            get
            {
                var queryCollection = new NameValueCollection();
                foreach (var item in CurrentHttpRequest.Query)
                {
                    // item.Value is a StringValues, and converting it to string joins repeated
                    // keys with commas, so "?a=1&a=2" stores "1,2" under "a".
                    queryCollection.Set(item.Key, item.Value);
                }

                return queryCollection;
            }
        }

        public NameValueCollection Form
        {
            get
            {
                var formCollection = new NameValueCollection();
                // Requests without form content, such as JSON bodies, get an empty collection
                // rather than the exception that reading Form would raise.
                if (CurrentHttpRequest.HasFormContentType)
                {
                    foreach (var item in CurrentHttpRequest.Form)
                    {
                        formCollection.Set(item.Key, item.Value);
                    }
                }

                return formCollection;
            }
        }

        /// <summary>
        /// Lookup order is query string, then form fields, then cookies. The first source that
        /// holds the key wins and only its first value is returned; when none holds it, the result
        /// is null.
        /// </summary>
        public string this[string key]
        {
            get
            {
                var request = HttpContextWrapper.Current.Request;
                if (request.Query.TryGetValue(key, out var queryStringValues))
                {
                    return queryStringValues.FirstOrDefault();
                }
                if (request.HasFormContentType && request.Form.TryGetValue(key, out var formValue))
                {
                    return formValue.FirstOrDefault();
                }
                if (request.Cookies.TryGetValue(key, out var cookieValue))
                {
                    return cookieValue;
                }

                return null;
            }
        }

        public Stream InputStream => CurrentHttpRequest.Body;
        /// <summary>
        /// A seekable body reports its real length. Otherwise the Content-Length header is used, or
        /// 0 when the header is absent.
        /// </summary>
        public int TotalBytes => CurrentHttpRequest.Body.CanSeek
            ? (int)CurrentHttpRequest.Body.Length
            : (int)(CurrentHttpRequest.ContentLength ?? 0);
        public IQueryCollection Query => CurrentHttpRequest.Query;

        public BrowserInfo Browser => BrowserHelper.Get(Headers["User-Agent"]);

        public string HttpMethod => CurrentHttpRequest.Method;

        public string ContentType => CurrentHttpRequest.ContentType;

        public bool IsSecureConnection => CurrentHttpRequest.IsHttps;

        public string RawUrl => CurrentHttpRequest.GetEncodedUrl();

        /// <summary>
        /// True for the IPv4 or IPv6 loopback address, or when the remote address equals the
        /// server's local address. False when no remote address is known.
        /// </summary>
        public bool IsLocal
        {
            get
            {
                var connection = CurrentHttpRequest.HttpContext.Connection;
                var remoteIpAddress = connection.RemoteIpAddress?.ToString();
                if (string.IsNullOrEmpty(remoteIpAddress))
                {
                    return false;
                }

                if (remoteIpAddress == "127.0.0.1" || remoteIpAddress == "::1")
                {
                    return true;
                }

                if (remoteIpAddress == connection.LocalIpAddress.ToString())
                {
                    return true;
                }

                return false;
            }
        }

        private static HttpRequest CurrentHttpRequest => HttpContextWrapper.Current.Request;

        /// <summary>
        /// Reads the form asynchronously, so files are available without a prior synchronous Form
        /// read. Non-form requests get an empty collection.
        /// </summary>
        public async Task<IFormFileCollection> GetFiles()
        {
            if (CurrentHttpRequest.HasFormContentType)
            {
                var form = await CurrentHttpRequest.ReadFormAsync();
                return form.Files;
            }

            return new FormFileCollection();
        }

        /// <summary>
        /// The header and cookie containers also resolve the current request on each access, so
        /// these single instances stay valid across requests.
        /// </summary>
        public IHeaderContainer Headers { get; } = new RequestHeaderContainer();
        public ICurrentRequestCookieWrapper Cookies { get; } = new CurrentRequestCookieWrapper();

        #endregion
    }
}
