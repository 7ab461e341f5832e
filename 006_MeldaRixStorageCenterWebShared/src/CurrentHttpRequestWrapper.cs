/*
 * Gives read-only access, through an interface, to parts of the request now being served. Each
 * property reads the request from the static context on every call, so no request is held between
 * calls.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public interface ICurrentHttpRequestWrapper
    {
        Uri Url
        { get; }
        string ApplicationPath
        { get; }
        Uri UrlReferrer
        { get; }
        string Origin
        { get; }

        NameValueCollection Form
        { get; }

        NameValueCollection QueryString
        { get; }

        string this[string key]
        { get; }
    }

    public class CurrentHttpRequestWrapper : ICurrentHttpRequestWrapper
    {
        /// <summary>
        /// Resolved on each access, so values follow whichever request the calling thread is
        /// serving; outside a request the context is null and access throws.
        /// </summary>
        private HttpRequest CurrentHttpRequest => HttpContextWrapper.Current.Request;
       
        public Uri Url => CurrentHttpRequest.Url;

        public string ApplicationPath => CurrentHttpRequest.ApplicationPath;

        public Uri UrlReferrer => CurrentHttpRequest.UrlReferrer;

        /// <summary>
        /// Null when the request carries no Origin header.
        /// </summary>
        public string Origin => CurrentHttpRequest.Headers["Origin"];

        public NameValueCollection Form => CurrentHttpRequest.Form;

        public NameValueCollection QueryString => CurrentHttpRequest.QueryString;

        /// <summary>
        /// Looks in the query string, form, cookies and server variables, in that order.
        /// </summary>
        public string this[string key] => CurrentHttpRequest[key];
    }
}
