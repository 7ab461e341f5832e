/*
 * Message handler that rebuilds a dictionary of RemoteReference roots for each request, keyed by
 * item id or URL, and keeps it between requests as sfroot cookies. Roots come first from the root
 * and iospath query values and then from incoming sfroot cookies. The dictionary is published to
 * HttpContext.Current.Items and request.Properties before the inner handler runs. After a
 * successful non-OPTIONS response every entry is written back as a one-day Set-Cookie header. A
 * 401 to a client declaring the athenasso capability gets an X-AthenaSSO challenge instead.
 */
using MeldaRix.Api.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MeldaRix.Api.Web.Common
{
    public class ConnectorRootHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Dictionary<string, RemoteReference> knownRoots = new Dictionary<string, RemoteReference>();
            string rootAsString = null;
            string iosPathAsString = null;
            // Query keys are compared case-insensitively, and if a key repeats, the last value
            // wins.
            foreach (KeyValuePair<string, string> nameValue in request.GetQueryNameValuePairs())
            {
                if (nameValue.Key.ToLower().Equals("root"))
                {
                    rootAsString = nameValue.Value;
                }
                if (nameValue.Key.ToLower().Equals("iospath"))
                {
                    iosPathAsString = nameValue.Value;
                }
            }
            if (rootAsString != null)
            {
                try
                {
                    // Decoding errors from every source are swallowed, so a malformed root value
                    // adds nothing to the dictionary.
                    RemoteReference root = RemoteReference.Decode(rootAsString);
                    if (root != null)
                    {
                        if (knownRoots.ContainsKey(root.ChildItemId))
                        {
                            knownRoots[root.ChildItemId] = root;
                        }
                        else
                        {
                            knownRoots.Add(root.ChildItemId, root);
                        }
                    }
                }
                catch
                {
                    // Just ignore these
                }

            }
            if (iosPathAsString != null)
            {
                try
                {
                    RemoteReference root = RemoteReference.DecodeiOS(request.RequestUri, iosPathAsString);
                    if (root != null)
                    {
                        // An iOS root without its own link parent inherits the one from the query
                        // root with the same ChildItemId. It then replaces any entry under that
                        // key.
                        if (root.SymbolicLinkParent == null && knownRoots.ContainsKey(root.ChildItemId))
                        {
                            root.SymbolicLinkParent = knownRoots[root.ChildItemId].SymbolicLinkParent;
                            if (root.SymbolicLinkParent != null && root.SymbolicLinkParent.AbsolutePath.TrimEnd('/').Length == 0)
                            {
                                string rootUrlString = String.Format("{0}/sf/v3/Items({1})", root.SymbolicLinkParent.GetLeftPart(UriPartial.Authority), root.SymbolicLinkId);
                                root.SymbolicLinkParent = new Uri(rootUrlString);
                            }
                        }
                        knownRoots[root.ChildItemId] = root;
                    }
                }
                catch
                {
                    // Just ignore these
                }

            }
            // Cookies are read after the query values, and an sfroot cookie never replaces a
            // query root that has the same key.
            foreach (String cookieName in HttpContext.Current.Request.Cookies.AllKeys)
            {
                // The dictionary key is the cookie name minus the sfroot prefix. Names ending in
                // sfroot, including the bare sfroot name, are skipped.
                if (cookieName.StartsWith("sfroot") && !cookieName.EndsWith("sfroot"))
                {
                    try
                    {
                        RemoteReference root = RemoteReference.Decode(HttpContext.Current.Request.Cookies[cookieName].Value);
                        if (root != null)
                        {
                            String url = cookieName.Substring("sfroot".Length);
                            if (!knownRoots.ContainsKey(url))
                            {
                                knownRoots[url] = root;
                            }
                        }
                    }
                    catch
                    {
                        // Just ignore these
                    }
                }
            }
            // Both stores hold the same dictionary object, so entries that later code adds during
            // base.SendAsync are also written out as cookies below.
            HttpContext.Current.Items["knownRoots"] = knownRoots;
            request.Properties["knownRoots"] = knownRoots;

            HttpResponseMessage httpResponseMessage = await base.SendAsync(request, cancellationToken);
            // Cookies are only sent for successful responses to non-OPTIONS requests, so failed
            // calls and preflights send no Set-Cookie headers.
            if (httpResponseMessage.IsSuccessStatusCode && !request.Method.Equals(HttpMethod.Options))
            {
                List<HttpCookie> cookies = new List<HttpCookie>();

                foreach (string url in knownRoots.Keys)
                {
                    string cookieName = "sfroot" + url;
                    RemoteReference parentChildReference = knownRoots[url];
                    // Each cookie carries the encoded reference, is scoped to the application's
                    // virtual root and expires one day from the server's local time.
                    HttpCookie cookie = new HttpCookie(cookieName, parentChildReference.Encode(true))
                    {
                        Path = request.GetRequestContext().VirtualPathRoot,
                        Secure = true,
                        HttpOnly = true,
                        Expires = DateTime.Now.AddDays(1)
                    };
                    cookies.Add(cookie);
                }
                // A rootCookie request property is used only when no root was collected at all.
                if (cookies.Count == 0 && request.Properties.ContainsKey("rootCookie"))
                {
                    cookies.Add((HttpCookie)request.Properties["rootCookie"]);
                }
                if (cookies.Count > 0)
                {
                    foreach (HttpCookie cookie in cookies)
                    {
                        // The header text itself adds SameSite=None, Secure and HttpOnly, and the
                        // cookie's Secure and HttpOnly properties are not read. R formats the
                        // expiry as an RFC 1123 date. The header goes to
                        // HttpContext.Current.Response, not to httpResponseMessage.
                        HttpContext.Current.Response.Headers.Add("Set-Cookie", String.Format("{0}={1}; expires={2:R}; path={3}; SameSite=None; Secure; HttpOnly", cookie.Name, cookie.Value, cookie.Expires, cookie.Path));
                    }
                }
            }
            else if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized && RequestHeaderHasValue(request, "X-SF-ClientCapabilities", "athenasso"))
            {

                // For an unauthorized response whose client lists athenasso, every existing
                // challenge is replaced by X-AthenaSSO, and WWW-Authenticate is exposed so
                // cross-origin script can read it.
                httpResponseMessage.Headers.WwwAuthenticate.Clear();
                httpResponseMessage.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("X-AthenaSSO"));
                httpResponseMessage.Headers.Add("Access-Control-Expose-Headers", "WWW-Authenticate");
            }
            return httpResponseMessage;
        }

        /// <summary>
        /// Returns true when any value of the header, split on commas and trimmed, equals value
        /// ignoring case. For example, "basic, AthenaSSO" matches "athenasso", and a missing header
        /// gives false.
        /// </summary>
        public static bool RequestHeaderHasValue(HttpRequestMessage requestMessage, string header, string value)
        {
            bool hasValue = false;
            if (requestMessage.Headers.Contains(header))
            {
                foreach (string headerValue in requestMessage.Headers.GetValues(header))
                {
                    if (headerValue.Split(",".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).Select(x => { return x.Trim(); }).ToList().Contains(value, StringComparer.OrdinalIgnoreCase))
                    {
                        hasValue = true;
                        break;
                    }
                }
            }
            return hasValue;
        }
    }
}
