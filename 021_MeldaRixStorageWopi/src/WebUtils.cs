using System;
using System.Web;

namespace MeldaRix.Storage.Wopi
{
    public static class WebUtils
    {
        /// <summary>
        /// Removes a query parameter from a url and returns the url without the given query parameter.
        /// </summary>
        /// <param name="url" value="Url" />
        /// <param name="key" value="Key of the query parameter to remove" />
        /// <returns>Returns url without the query parameter</returns>
        public static string RemoveQueryString(this string url, string key)
        {
            // A null url comes back as an empty string, and an empty key leaves the url untouched.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            {
                return url ?? string.Empty;
            }
            // The url must be absolute; a relative or malformed url throws UriFormatException
            // here.
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            query.Remove(key);
            // Keeps scheme, host, port and path only, so any fragment in the url is dropped as
            // well.
            string urlWithQueryStringKeyRemoved = uri.GetLeftPart(UriPartial.Path);
            if (query.Count > 0)
            {
                return string.Format("{0}?{1}", urlWithQueryStringKeyRemoved, query);
            }
            return urlWithQueryStringKeyRemoved;
        }
    }
}
