/*
 * Exposes the current response's headers through IHeaderContainer; both members read
 * HttpContextWrapper.Current on every access, not a stored copy.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class ResponseHeaderContainer : IHeaderContainer
    {
        public string this[string key] => (string)HttpContextWrapper.Current.Response.Headers[key];

        public ICollection<string> AllKeys => HttpContextWrapper.Current.Response.Headers.Keys;

    }
}
