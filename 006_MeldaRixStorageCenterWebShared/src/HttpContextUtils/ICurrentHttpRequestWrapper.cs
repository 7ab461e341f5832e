/*
 * Exposes the current HTTP request through one interface: URL parts, form and query values,
 * headers, cookies, the body stream, browser details and the method. Consumers depend on these
 * wrappers rather than on the host's request type.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface ICurrentHttpRequestWrapper
    {
        Uri Url { get; }
        string ApplicationPath { get; }
        Uri UrlReferrer { get; }
        string Origin { get; }
        NameValueCollection Form { get; }

        NameValueCollection QueryString { get; }
        string this[string key] { get; }
        IHeaderContainer Headers { get; }
        ICurrentRequestCookieWrapper Cookies { get; }
        Stream InputStream { get; }
        int TotalBytes { get; }
        BrowserInfo Browser { get; }
        string HttpMethod { get; }
        string ContentType { get; }
        bool IsSecureConnection { get; }
        string RawUrl { get; }
        bool IsLocal { get; }
        /// <summary>
        /// Query returns the ASP.NET Core collection type, next to QueryString, which returns a
        /// NameValueCollection.
        /// </summary>
        IQueryCollection Query { get; }
        Task<IFormFileCollection> GetFiles();
    }    
}
