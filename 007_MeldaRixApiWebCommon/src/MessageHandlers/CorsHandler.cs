/*
 * Decides, for each incoming Web API request, whether a cross-origin browser call gets CORS
 * response headers. A request with an Origin header first has its Host and Origin headers checked.
 * Its origin URI is then parsed and matched by scheme and host suffix against TrustedAppTLDs.
 * Preflight OPTIONS requests end in this handler with their own 200 response. All other requests
 * continue down the pipeline, with headers written straight onto the ASP.NET response. The header
 * and method lists are static state read by both paths, and the Host check and the non-preflight
 * path read HttpContext.Current.
 */
namespace MeldaRix.Api.Web.Common.MessageHandlers {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;

    /// <summary>
    /// Adds CORS headers only when the origin is an https host whose name ends with one of the
    /// trusted suffixes. For any other origin, or when the Host or Origin checks fail, the request
    /// passes on without CORS headers and the browser blocks the cross-origin read.
    /// </summary>
    public class CorsHandler : DelegatingHandler {

        /// <summary>
        /// Matching uses EndsWith, so an entry without a leading dot also matches any host that
        /// merely ends with that text, not only its subdomains.
        /// </summary>
        public static readonly HashSet<string> TrustedAppTLDs = new HashSet<string> {
                                                                                        ".trusted-host-01.example",
                                                                                        ".trusted-host-02.example",
                                                                                        ".trusted-host-03.example",
                                                                                        ".trusted-host-04.example",
                                                                                        ".trusted-host-05.example",
                                                                                        ".trusted-host-06.example",
                                                                                        ".trusted-host-07.example",
                                                                                        ".trusted-host-08.example",
                                                                                        ".trusted-host-09.example",
                                                                                        ".trusted-host-10.example",
                                                                                        ".trusted-host-11.example",
                                                                                        ".trusted-host-12.example",
                                                                                        ".trusted-host-13.example",
                                                                                        ".trusted-host-14.example",
                                                                                        ".trusted-host-15.example",
                                                                                        ".trusted-host-16.example",
                                                                                        "devspaces.skype.com",
                                                                                        "teams.microsoft.com",
                                                                                        ".trusted-host-17.example",
                                                                                        ".trusted-host-18.example",
                                                                                        ".trusted-host-19.example",
                                                                                        ".trusted-host-20.example"
                                                                                    };

        /// <summary>
        /// Request header names a trusted origin may send. They are joined with commas and no
        /// spaces into Access-Control-Allow-Headers on both the preflight reply and the actual
        /// response.
        /// </summary>
        private static readonly List<string> AllowHeaders = new List<string> {
                                                                                  "Content-Type", 
                                                                                  "Authorization", 
                                                                                  "SF_FILE_ID", 
                                                                                  "SF_LOCK_ID", 
                                                                                  "SF_SHARE_ID", 
                                                                                  "SF_STREAM_ID",  
                                                                                  "SKIP_SECURITY_SETTINGS_CHECK", 
                                                                                  "UNLOCK", 
                                                                                  "WOPI_ACTION", 
                                                                                  "X-WOPI-ClientVersion", 
                                                                                  "X-WOPI-CorrelationID", 
                                                                                  "X-WOPI-EcosystemOperation", 
                                                                                  "X-WOPI-FileExtensionFilterList", 
                                                                                  "X-WOPI-Lock", 
                                                                                  "X-WOPI-MachineName", 
                                                                                  "X-WOPI-OldLock", 
                                                                                  "X-WOPI-Override", 
                                                                                  "X-WOPI-OverwriteRelativeTarget", 
                                                                                  "X-WOPI-PerfTraceRequested", 
                                                                                  "X-WOPI-Proof", 
                                                                                  "X-WOPI-ProofOld", 
                                                                                  "X-WOPI-RelativeTarget", 
                                                                                  "X-WOPI-RequestedName", 
                                                                                  "X-WOPI-SessionContext", 
                                                                                  "X-WOPI-SessionId", 
                                                                                  "X-WOPI-Size", 
                                                                                  "X-WOPI-SuggestedTarget", 
                                                                                  "X-WOPI-TimeStamp", 
                                                                                  "X-WOPI-WopiSrc",
                                                                                  "X-WOPI-HostNativeFileName",
                                                                                  "X-WOPI-UrlType"
                                                                              };

        /// <summary>
        /// Methods named in Access-Control-Allow-Methods on preflight replies, and the set the
        /// Access-Control-Request-Method value must match exactly. PUT is not listed, so a
        /// preflight asking for PUT gets no CORS headers.
        /// </summary>
        private static readonly List<string> AllowMethods = new List<string> {
                                                                                  "GET", 
                                                                                  "POST", 
                                                                                  "PATCH", 
                                                                                  "DELETE", 
                                                                                  "OPTIONS"
                                                                              };

        /// <summary>
        /// Every return path either hands the request to the inner handler or answers a preflight
        /// itself. An untrusted origin raises no error here; it only changes which CORS headers are
        /// added.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // Requests without an Origin header are not cross-origin browser calls and pass
            // through unchanged.
            if (!request.Headers.Contains("Origin")) {
                return base.SendAsync(request, cancellationToken);
            }

            // The || short-circuits, so the Origin count is checked only after the Host header
            // passes. Either failure sends the request on unchanged, without CORS headers.
            if (!ValidateHostHeader(request.Headers) || !ValidateOriginHeader(request.Headers)) {
                return base.SendAsync(request, cancellationToken);
            }

            // ValidateOriginHeader has just confirmed there is exactly one Origin value, so First
            // takes that single value, which is later echoed back verbatim.
            string origin = request.Headers.GetValues("Origin").First();
            // An Origin value that is not an absolute URI, for example "null", passes through
            // without CORS headers.
            Uri originUri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out originUri)) {
                return base.SendAsync(request, cancellationToken);
            }
            bool isPotentiallyTrustedDomain = false;
            if (originUri.Scheme == Uri.UriSchemeHttps) {
                isPotentiallyTrustedDomain = TrustedAppTLDs.Any(originUri.Host.EndsWith);
            }

            // A preflight request is answered here and never reaches the controllers. It always
            // gets 200; only the headers differ for untrusted origins.
            if (request.Method == HttpMethod.Options) {
                // The 200 response is created before the trust decision, so untrusted preflights
                // still get a plain 200 with no CORS headers rather than an error status.
                var response = new HttpResponseMessage(HttpStatusCode.OK);

                // Both conditions must hold. A trusted origin whose Access-Control-Request-Method
                // is missing or not in AllowMethods still gets a bare 200, and the browser then
                // refuses to send the actual request.
                if (isPotentiallyTrustedDomain && ValidateAccessControlRequestMethodHeader(request.Headers)) {
                    // The origin is echoed instead of "*" because browsers reject a wildcard
                    // origin when Access-Control-Allow-Credentials is true.
                    response.Headers.Add("Access-Control-Allow-Origin", origin);
                    response.Headers.Add("Access-Control-Allow-Credentials", "true");
                    response.Headers.Add("Access-Control-Allow-Headers", string.Join(",", AllowHeaders));
                    response.Headers.Add("Access-Control-Allow-Methods", string.Join(",", AllowMethods));
                }

                // The response is already complete, so it is wrapped in a finished task instead of
                // awaiting anything.
                var tcs = new TaskCompletionSource<HttpResponseMessage>();
                tcs.SetResult(response);
                return tcs.Task;
            } else {
                // Access-Control-Allow-Methods is set only on the preflight reply. This path sets
                // only the origin, credentials and allowed headers.
                if (isPotentiallyTrustedDomain) {
                    // The headers go on the ASP.NET response directly, so they are present
                    // whatever the downstream handler returns. This requires running under IIS,
                    // where HttpContext.Current is set.
                    HttpContext.Current.Response.AddHeader("Access-Control-Allow-Origin", origin);
                    HttpContext.Current.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                    HttpContext.Current.Response.AddHeader("Access-Control-Allow-Headers", string.Join(",", AllowHeaders));
                }

                // The downstream handler runs for trusted and untrusted origins alike. The added
                // headers only decide whether the browser lets the calling page read the response;
                // the request itself is processed either way.
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Returns true only when exactly one Host value is present and it matches, ignoring case,
        /// the authority of the URL ASP.NET built for the current request. For example,
        /// "API.Host.Example" matches an authority of "api.host.example".
        /// </summary>
        private static bool ValidateHostHeader(HttpHeaders headers) {
            // GetValues throws if there is no Host header at all.
            var hosts = headers.GetValues("Host").ToList();
            // GetValues has already thrown if Host is absent, so this rejects only requests that
            // carry more than one Host value.
            if (hosts.Count != 1)
                return false;

            var host = hosts[0];
            // Host must equal the authority the server was reached on, compared without case.
            return string.Equals(host.ToLower(), HttpContext.Current.Request.Url.Authority.ToLower());
        }

        /// <summary>
        /// Called only after SendAsync has confirmed an Origin header exists, so GetValues does not
        /// throw here. Two or more Origin values make the request pass through without CORS
        /// headers.
        /// </summary>
        private static bool ValidateOriginHeader(HttpHeaders headers) {
            var origins = headers.GetValues("Origin");
            return (origins.Count() == 1);
        }

        /// <summary>
        /// Used only for OPTIONS requests. Returning false when the header is missing means a plain
        /// OPTIONS call without preflight data gets a bare 200.
        /// </summary>
        private static bool ValidateAccessControlRequestMethodHeader(HttpHeaders headers) {
            if (!headers.Contains("Access-Control-Request-Method")) {
                return false;
            }

            // If the header appears more than once, only its first value is checked. "PATCH" is
            // found in AllowMethods and leads to true, while "PUT" leads to false.
            string method = headers.GetValues("Access-Control-Request-Method").First();
            // The comparison is case-sensitive, so a lowercase method name fails the preflight.
            if (!AllowMethods.Contains(method)) {
                return false;
            }

            return true;
        }
    }
}
