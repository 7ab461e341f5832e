/*
 * Reads headers of the current request by name, resolving the request on each call. A missing
 * header converts to null.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public class RequestHeaderContainer : IHeaderContainer
    {
        #region Implementation of IHeaderContainer

        public string this[string key] => HttpContextWrapper.Current.Request.Headers[key];

        public ICollection<string> AllKeys => HttpContextWrapper.Current.Request.Headers.Keys;

        #endregion
    }
}
