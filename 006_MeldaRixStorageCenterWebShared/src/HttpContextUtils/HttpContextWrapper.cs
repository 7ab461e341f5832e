/*
 * Reaches the current HttpContext through the static ContextAccessor and wraps its request,
 * response, server, user and items behind interfaces. All instances share that one accessor, which
 * must be assigned before any member is used.
 */
using System.Collections.Generic;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class HttpContextWrapper : IHttpContextWrapper
    {
        /// <summary>
        /// Null when no accessor has been assigned or when no request is in progress on the current
        /// flow.
        /// </summary>
        public static HttpContext Current => ContextAccessor?.HttpContext;

        public ICurrentHttpRequestWrapper Request { get; } = new CurrentHttpRequestWrapper();
        public ICurrentHttpResponseWrapper Response { get; } = new CurrentHttpResponseWrapper();

        public IServerWrapper Server { get; } = new CoreServerWrapper();

        public string UserHostAddress => RemoteIpAddress?.ToString();

        public IPrincipal User
        {
            get => Current.User;
            // A principal that is not a ClaimsPrincipal is stored as null because of the as cast.
            set => Current.User = value as ClaimsPrincipal;
        }

        public IDictionary<object, object> Items => Current.Items;
        internal static IHttpContextAccessor ContextAccessor { get; set; }

        private IPAddress RemoteIpAddress => HttpContextWrapper.Current.Connection.RemoteIpAddress;
    }
}
