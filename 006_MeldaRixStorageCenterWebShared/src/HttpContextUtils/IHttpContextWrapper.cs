/*
 * Bundles the request, response and server wrappers with the client address, a settable user
 * principal and an Items dictionary of objects stored by key.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface IHttpContextWrapper
    {
        ICurrentHttpRequestWrapper Request { get; }
        ICurrentHttpResponseWrapper Response { get; }
        IServerWrapper Server { get; }
        string UserHostAddress { get; }
        IPrincipal User { get; set; }
        IDictionary<object, object> Items { get; }
    }
}
