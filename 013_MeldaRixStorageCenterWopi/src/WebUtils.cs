/*
 * Removes one named parameter from an absolute URL's query string and rebuilds the URL, dropping
 * the "?" when no parameters remain.
 */
using System.Collections.Specialized;
using System.Web;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.Wopi;

[ExcludeFromCodeCoverage]
public class WebUtils
{
    public static string RemoveQueryString(string url, string key)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
        {
            return url ?? string.Empty;
        }

        var uri = new Uri(url);
        NameValueCollection queryParameters = HttpUtility.ParseQueryString(uri.Query);
        queryParameters.Remove(key);
        string baseUrl = uri.GetLeftPart(UriPartial.Path);
        return queryParameters.Count > 0 ? $"{baseUrl}?{queryParameters}" : baseUrl;
    }
}
