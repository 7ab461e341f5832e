/*
 * Reads cookies of the current request by name, resolving the request on each access. A missing
 * name gives null.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class CurrentRequestCookieWrapper : ICurrentRequestCookieWrapper
    {
        private HttpRequest CurrentHttpRequest =>
            HttpContextWrapper.Current.Request;

        public string this[string key] => CurrentHttpRequest.Cookies[key];

        public IEnumerable<string> AllKeys => CurrentHttpRequest.Cookies.Keys;
    }
}
