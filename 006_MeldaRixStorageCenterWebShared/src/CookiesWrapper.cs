/*
 * Reads cookie values from the request now being served, behind an interface.
 */
using System.Web;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public interface ICookiesWrapper
    {
        string this[string key]
        {
            get;
        }
    }

    public class CookiesWrapper : ICookiesWrapper
    {
        private HttpRequest CurrentHttpRequest => HttpContextWrapper.Current.Request;
        /// <summary>
        /// Returns null when the request has no cookie with this key.
        /// </summary>
        public string this[string key] => CurrentHttpRequest.Cookies[key]?.Value;
    }
}
