/*
 * Puts the static ASP.NET context behind an interface for the current request, cookies, response,
 * user and per-request items. Each member reads HttpContext.Current when used. The request and
 * cookie wrappers are made once per instance but still read the live request.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;
using System.Web.UI;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public interface IHttpContextWrapper
    {
        ICurrentHttpRequestWrapper Request { get; }

        ICookiesWrapper Cookies { get; }

        string UserHostAddress { get; }

        IPrincipal User { get; set; }

        IDictionary Items { get; }

        HttpResponse Response { get; }
    }

    public class HttpContextWrapper : IHttpContextWrapper
    {
        public static HttpContext Current => HttpContext.Current;

        public string UserHostAddress => Current.Request.UserHostAddress;

        public IPrincipal User
        {
            get { return Current.User; }
            // The new principal applies only to the current request's context.
            set { Current.User = value; }
        }

        public IDictionary Items => Current.Items;
        
        public ICurrentHttpRequestWrapper Request { get; } = new CurrentHttpRequestWrapper();

        public ICookiesWrapper Cookies { get; } = new CookiesWrapper();

        public HttpResponse Response => Current.Response;
    }
}
