/*
 * Wraps every Web API request to rebuild a keyed set of root references and a connector session,
 * publish them to the pipeline, and write them back as cookies. Roots are gathered in a fixed
 * order: the "root" query parameter, then "iospath", then "sfroot<id>" cookies, and each source
 * has its own rule for replacing existing entries. The roots and the session are stored in
 * HttpContext.Current.Items and in request.Properties under the same keys before base.SendAsync
 * runs, so controllers and filters can read them during the call. After the inner handlers return,
 * successful non-OPTIONS replies get a Set-Cookie header for every root and for the session.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace SharePointConnector
{
    /// <summary>
    /// Add Root Message Handler
    /// </summary>
    public class ConnectorRootHandler : DelegatingHandler
    {
        /// <summary>
        /// Only debug messages are written; the session is logged by presence and byte lengths,
        /// never by content.
        /// </summary>
        private readonly ILogger<ConnectorRootHandler> _logger = new SzcLogger<ConnectorRootHandler>();
        /// <summary>
        /// Adding root token from response message
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Http response message</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            this._logger.LogDebug("SendAsync:: Enter");

            // Process request
            var encryptionKey = SPOnPremise.GetEncryptionKey();
            // The container and the session calls below all use this same encryption key within
            // one request.
            var knownRoots = new KnownRootsContainer(encryptionKey);

            string root = null;
            string iosRoot = null;
            // Null root or iosRoot means the parameter was absent; if a name repeats, the last
            // value seen wins.
            var queryParameters = request.GetQueryNameValuePairs();
            foreach (var parameter in queryParameters)
            {
                // Names are lower-cased before comparing, so "Root" and "ROOT" also match.
                if (parameter.Key.ToLower().Equals("root"))
                {
                    // Parse root parameter
                    root = parameter.Value;
                }
                if (parameter.Key.ToLower().Equals("iospath"))
                {
                    // Parse root parameter
                    iosRoot = parameter.Value;
                }
            }

            if (root != null)
            {
                try
                {
                    // Parse root into RemoteReference object
                    var rsroot = RemoteReference.Decode(root);

                    if (rsroot != null)
                    {
                        // A root from the query string replaces whatever the container already
                        // holds under the same ChildItemId.
                        if (knownRoots.ContainsKey(rsroot.ChildItemId))
                        {
                            knownRoots[rsroot.ChildItemId] = rsroot;
                        }
                        else
                        {
                            knownRoots.Add(rsroot.ChildItemId, rsroot);
                        }
                    }
                }
                catch
                {
                    // Root decode error.  Ignore it and proceed as if no root was passed in query string.
                }
            }

            if (iosRoot != null)
            {
                try
                {
                    // Parse root into RemoteReference object
                    var rsroot = RemoteReference.DecodeiOS(request.RequestUri, iosRoot);

                    if (rsroot != null)
                    {
                        // The iOS root borrows a symbolic-link parent only when it has none of its
                        // own and an entry with the same ChildItemId already exists, such as one
                        // added from the root parameter above.
                        if ((rsroot.SymbolicLinkParent == null) && knownRoots.ContainsKey(rsroot.ChildItemId))
                        {                          
                            rsroot.SymbolicLinkParent = knownRoots[rsroot.ChildItemId].SymbolicLinkParent;
                            if (rsroot.SymbolicLinkParent != null)
                            {
                                if (rsroot.SymbolicLinkParent.AbsolutePath.TrimEnd('/').Length == 0)
                                {
                                    var newOdata = $"{rsroot.SymbolicLinkParent.GetLeftPart(UriPartial.Authority)}/sf/v3/Items({rsroot.SymbolicLinkId})";
                                    rsroot.SymbolicLinkParent = new Uri(newOdata);
                                }
                            }
                        }

                        // The iOS root is stored under its ChildItemId, replacing any entry added
                        // from the root parameter.
                        knownRoots[rsroot.ChildItemId] = rsroot;
                    }
                }
                catch
                {
                    // Root decode error.  Ignore it and proceed as if no root was passed in query string.
                }
            }

            foreach (string cookieName in HttpContext.Current.Request.Cookies.AllKeys)
            {
                // Only names of the form "sfroot<id>" are read; the bare "sfroot" cookie is
                // skipped. This runs after the query roots, and a cookie never replaces an
                // entry already held under a matching id.
                if (cookieName.StartsWith("sfroot") && !cookieName.EndsWith("sfroot"))
                {
                    try
                    {
                        // Parse root into RemoteReference object
                        var knownroot = RemoteReference.Decode(HttpContext.Current.Request.Cookies[cookieName].Value);

                        if (knownroot != null)
                        {
                            // The id comes from the cookie name, not from the decoded reference:
                            // cookie "sfrootABC" gives the key "ABC".
                            var knownrootId = cookieName.Substring("sfroot".Length);
                            if (!knownRoots.ContainsKey(knownrootId))
                            {
                                knownRoots[knownrootId] = knownroot;
                            }
                        }
                    }
                    catch
                    {
                        // Root decode error.  Ignore it and proceed as if no root was passed in query string.
                    }
                }
            }

            // The same instance goes into both stores, so code that sees only HttpContext and code
            // that sees only the request message share one set of roots.
            HttpContext.Current.Items["knownRoots"] = knownRoots;
            request.Properties["knownRoots"] = knownRoots;

            var cookieSessionId = "SPConnector_SessionId";

            // A missing session cookie yields null here instead of throwing, and that null is
            // passed to GetConnectorSession.
            var connectorSessionCookie = HttpContext.Current.Request.Cookies[cookieSessionId]?.Value;

            this._logger.LogDebug($"SendAsync:: connectorSessionCookie present={!string.IsNullOrEmpty(connectorSessionCookie)}");

            // The result may be null; the logging below and the later cookie write both allow for
            // that, and a null session means no session cookie is sent back.
            ConnectorSession connectorSession = ConnectorUtils.GetConnectorSession(connectorSessionCookie, encryptionKey);

            this._logger.LogDebug($"SendAsync:: connectorSession.IV={connectorSession?.IV?.Length} bytes");

            this._logger.LogDebug($"SendAsync:: connectorSession.S={connectorSession?.S?.Length} bytes");

            HttpContext.Current.Items["connectorSession"] = connectorSession;
            request.Properties["connectorSession"] = connectorSession;

            // Process request
            this._logger.LogDebug("Process request: {Path}", request.RequestUri.AbsolutePath);

            // The rest of the pipeline and the controller run here. This happens after the roots
            // and session are published and before any cookie is written.
            var response = await base.SendAsync(request, cancellationToken);

            this._logger.LogDebug("SendAsync:: Post request processing");

            // Process response
            // Include current context hint in cookies
            if (response.IsSuccessStatusCode && (request.Method != HttpMethod.Options))
            {
                // This block runs only for 2xx replies to non-OPTIONS requests, so failed calls do
                // not reissue the root or session cookies.
                this._logger.LogDebug("SendAsync:: Collecting knownRoots cookies");
                var responseCookies = new List<HttpCookie>();

                // Insert or update cookies for Root into response message
                foreach (var key in knownRoots.Keys)
                {
                    // Every known root is reissued, including roots that came only from cookies.
                    // Key "ABC" becomes cookie "sfrootABC", which the cookie loop above reads back
                    // on the next request.
                    var knownRootCookie = "sfroot" + key;
                    var knownRootValue = knownRoots[key];
                    // The value is the root's Encode(true) output. The path is the application's
                    // virtual root, and the expiry is one day from local now, so each successful
                    // call pushes it forward.
                    var knownHttpCookie = new HttpCookie(knownRootCookie, knownRootValue.Encode(true))
                    {
                        Path = request.GetRequestContext().VirtualPathRoot,
                        Secure = true,
                        HttpOnly = true,
                        Expires = DateTime.Now.AddDays(1)
                    };
                    responseCookies.Add(knownHttpCookie);
                }

                // Backward compatibility
                if (responseCookies.Count == 0 && request.Properties.ContainsKey("rootCookie"))
                {
                    // The request property "rootCookie" is used only when the container produced
                    // no cookies at all.
                    responseCookies.Add((HttpCookie)request.Properties["rootCookie"]);
                }
                if (responseCookies.Count > 0)
                {
                    this._logger.LogDebug("SendAsync:: Adding knownRoots cookies to response");
                    foreach (var knownHttpCookie in responseCookies)
                    {
                        // Each cookie is added as a separate Set-Cookie header built as text so it
                        // can carry SameSite=None; the R format writes Expires in the RFC 1123
                        // pattern.
                        HttpContext.Current.Response.Headers.Add(
                            "Set-Cookie",
                            string.Format(
                                "{0}={1}; expires={2:R}; path={3}; SameSite=None; Secure; HttpOnly",
                                knownHttpCookie.Name,
                                knownHttpCookie.Value,
                                knownHttpCookie.Expires,
                                knownHttpCookie.Path));
                    }
                }

                if (connectorSession != null)
                {
                    this._logger.LogDebug("SendAsync:: Adding connectorSession cookie to response");
                    // This HttpCookie only supplies name, path and expiry for the header below;
                    // its Value is never set, and the serialized session is written instead.
                    var connectorSessionHttpCookie = new HttpCookie(cookieSessionId)
                    {
                        Path = request.GetRequestContext().VirtualPathRoot,
                        Secure = true,
                        HttpOnly = true,
                        Expires = DateTime.Now.AddDays(1)
                    };

                    // The session is serialized again with the request's encryption key on every
                    // successful call, so the cookie's content and its one-day expiry are
                    // refreshed together.
                    var cookieValue = ConnectorUtils.SerializeSession(connectorSession, encryptionKey);
                    HttpContext.Current.Response.Headers.Add(
                        "Set-Cookie",
                        string.Format(
                            "{0}={1}; expires={2:R}; path={3}; SameSite=None; Secure; HttpOnly",
                            connectorSessionHttpCookie.Name,
                            cookieValue,
                            connectorSessionHttpCookie.Expires,
                            connectorSessionHttpCookie.Path));
                }
            }

            this._logger.LogDebug("SendAsync:: Exit");
            return response;
        }
    }
}
