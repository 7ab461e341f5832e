/*
 * Before each API call runs, builds a table of share roots and a connector session, and after the
 * call answers, hands both back to the caller as cookies. Roots come from a "root" query value and
 * from "sfroot"-prefixed cookies, each decoded with RemoteReference.Decode, and are keyed by item
 * id in a KnownRootsContainer. The table and the session go into both HttpContext.Current.Items
 * and the request's Properties, so code on the ASP.NET side and on the Web API side can find them.
 * This has to happen before base.SendAsync passes the request on.
 */
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace NetworkShareConnector
{
    /// <summary>
    /// Gathers the share roots the caller came in through (the "root" query value and the "sfroot{id}" cookies of
    /// earlier calls) into the request's "knownRoots", and the connector session (the key material item ids are
    /// encrypted with, from its cookie or new) into "connectorSession", which the controllers and 024's serializer read;
    /// after a successful call both go back as cookies for the next one.
    /// </summary>
    public class ConnectorRootHandler : DelegatingHandler
    {
        /// <summary>
        /// A cookie named "sfrootabc" yields the root key "abc"; a cookie named exactly "sfroot" is
        /// skipped by the length check below.
        /// </summary>
        private const string RootCookiePrefix = "sfroot";
        private const string SessionCookieName = "CIFSConnector_SessionId";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // One key builds the roots container, reads the session cookie and serializes the
            // session again afterwards, so all three must use the same key.
            var encryptionKey = NSOnPremise.GetEncryptionKey();
            var knownRoots = new KnownRootsContainer(encryptionKey);

            // The name match ignores case; with no "root" pair, FirstOrDefault gives a default
            // pair whose Value is null, and this step is skipped.
            var root = request.GetQueryNameValuePairs().FirstOrDefault(p => p.Key.Equals("root", StringComparison.OrdinalIgnoreCase)).Value;
            if (root != null)
            {
                // A value that fails to decode is dropped without a trace, so one bad root cannot
                // fail the whole request.
                try
                {
                    var remoteReference = RemoteReference.Decode(root);
                    if (remoteReference != null)
                    {
                        knownRoots[remoteReference.ChildItemId] = remoteReference;
                    }
                }
                catch
                {
                }
            }

            var cookies = HttpContext.Current.Request.Cookies;
            // Cookies are read from the ASP.NET request rather than from the HttpRequestMessage.
            foreach (string cookieName in cookies.AllKeys.Where(n => n.StartsWith(RootCookiePrefix) && n.Length > RootCookiePrefix.Length))
            {
                try
                {
                    var remoteReference = RemoteReference.Decode(cookies[cookieName].Value);
                    // A cookie never replaces a root that is already present, so the query's root
                    // wins when both name the same id.
                    if (remoteReference != null && !knownRoots.ContainsKey(cookieName.Substring(RootCookiePrefix.Length)))
                    {
                        knownRoots[cookieName.Substring(RootCookiePrefix.Length)] = remoteReference;
                    }
                }
                catch
                {
                }
            }

            HttpContext.Current.Items["knownRoots"] = knownRoots;
            request.Properties["knownRoots"] = knownRoots;

            var connectorSession = ConnectorUtils.GetConnectorSession(cookies[SessionCookieName]?.Value, encryptionKey);
            HttpContext.Current.Items["connectorSession"] = connectorSession;
            request.Properties["connectorSession"] = connectorSession;

            var response = await base.SendAsync(request, cancellationToken);

            // Cookies are written only for successful, non-OPTIONS responses; every root is
            // written again each time, which also moves its expiry one day ahead.
            if (response.IsSuccessStatusCode && request.Method != HttpMethod.Options)
            {
                var path = request.GetRequestContext().VirtualPathRoot;
                foreach (var key in knownRoots.Keys)
                {
                    // SameSite=None together with Secure lets the browser send the cookie on
                    // cross-site calls; using VirtualPathRoot as the path scopes it to the whole
                    // application.
                    response.Headers.Add("Set-Cookie", string.Format("{0}={1}; expires={2:R}; path={3}; SameSite=None; Secure; HttpOnly",
                        RootCookiePrefix + key, knownRoots[key].Encode(true), DateTime.UtcNow.AddDays(1), path));
                }
                // A null session writes no session cookie, so any cookie the browser already holds
                // is left unchanged.
                if (connectorSession != null)
                {
                    response.Headers.Add("Set-Cookie", string.Format("{0}={1}; expires={2:R}; path={3}; SameSite=None; Secure; HttpOnly",
                        SessionCookieName, ConnectorUtils.SerializeSession(connectorSession, encryptionKey), DateTime.UtcNow.AddDays(1), path));
                }
            }
            return response;
        }
    }
}
