/*
 * Guards the service's outbound HTTPS. Transfer and SDK URIs are parsed to strict rules, their
 * hosts are resolved, and every resolved address is checked. Requests then go straight to those
 * checked IP addresses, with the host name sent as the Host header. GetResponse is the core: it
 * tries the addresses in turn, retries only on connection failures that happen before any TLS
 * certificate check or body write, and spreads one timeout budget over the attempts.
 * GetFollowingValidatedRedirects and GetSuccessResponse sit on top of it, while GetSafeHost and
 * GetSafeError reduce URIs and exceptions to text without paths, queries or messages.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;

    internal static class FileCopyRequestPolicy
    {
        /// <summary>
        /// Redirects followed per call. GetRedirectTarget throws when asked for hop index 3, so
        /// hops 0 to 2 are followed and one call makes at most four requests.
        /// </summary>
        internal const int MaxRedirects = 3;
        /// <summary>
        /// The resolver, the proxy switch and the proxy source are settable. Every request reads
        /// them, so a replacement changes address checks and routing for all callers.
        /// </summary>
        internal static Func<string, IPAddress[]> ResolveHost { get; set; } = Dns.GetHostAddresses;
        internal static Func<bool> IsProxyConfigured { get; set; } = OnPremise.IsProxyConfigured;
        internal static Func<IWebProxy> GetProxy { get; set; } = OnPremise.GetProxyObject;

        /// <summary>
        /// Null or blank input fails in ParseTransferUri with ArgumentException. A URI is returned
        /// only when its host resolves and no resolved address is forbidden.
        /// </summary>
        internal static Uri ValidateTransferUri(string? value)
        {
            var uri = ParseTransferUri(value!);
            ResolveValidatedAddresses(uri);
            return uri;
        }

        /// <summary>
        /// One message for every parse and resolve rejection, so callers can't tell from it which
        /// check failed.
        /// </summary>
        private const string RejectedMessage = "Transfer URI rejected.";

        /// <summary>
        /// Accepts a bare host name, optionally with :443, whose normalized form equals an approved
        /// domain or ends with a dot plus one. Example: "Acme.MeldaRix.com" with approved
        /// "meldarix.com" returns "acme.meldarix.com", while "evilmeldarix.com" fails because it
        /// ends with "meldarix.com" but not with ".meldarix.com".
        /// </summary>
        internal static string ValidateSdkHost(string? value, IEnumerable<string?> approvedDomains)
        {
            // Path, query, fragment, user-info and percent characters are refused outright. The
            // Uri checks then reject IP literals, ports other than 443 and anything that parsed
            // into a path.
            if (string.IsNullOrWhiteSpace(value) ||
                value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
                value.Contains('\\') || value.Contains('/') || value.Contains('?') || value.Contains('#') ||
                value.Contains('@') || value.Contains('%') ||
                !Uri.TryCreate($"https://{value}", UriKind.Absolute, out var authority) ||
                authority.Scheme != Uri.UriSchemeHttps || authority.Port != 443 ||
                authority.HostNameType != UriHostNameType.Dns || authority.UserInfo.Length != 0 ||
                authority.AbsolutePath != "/")
            {
                throw new ArgumentException("The SDK authority is not valid.", nameof(value));
            }

            var host = NormalizeDnsHost(authority.IdnHost);
            // Blank or invalid approved entries become null and are dropped; if none remain, every
            // host is refused.
            var approved = approvedDomains.Select(TryNormalizeDomain)
                .Where(domain => domain != null).ToArray();
            if (!approved.Any(domain => host == domain ||
                                        host.EndsWith("." + domain, StringComparison.Ordinal)))
            {
                throw new ArgumentException("The SDK authority is not an approved MeldaRix domain.", nameof(value));
            }

            return host;
        }

        /// <summary>
        /// With automatic redirects off, a 3xx answer reaches this check as a normal response and
        /// is closed and raised as a ProtocolError, like any other non-2xx code. On success the
        /// caller owns and must dispose the response.
        /// </summary>
        internal static HttpWebResponse GetSuccessResponse(Uri target, Action<HttpWebRequest>? configure = null,
            Action<Stream>? writeBody = null)
        {
            var response = GetResponse(target, configure, writeBody);
            var status = (int)response.StatusCode;
            if (status < 200 || status > 299)
            {
                response.Close();
                throw new WebException($"Unexpected HTTP status {status}.", null, WebExceptionStatus.ProtocolError,
                    response);
            }

            return response;
        }

        internal static HttpWebResponse GetFollowingValidatedRedirects(Uri target,
            Func<string, Uri> validateHop)
        {
            // Each pass sends a GET to the current target. A non-2xx answer must be a valid
            // redirect, which GetRedirectTarget checks and passes through validateHop before the
            // next pass.
            var hops = 0;
            while (true)
            {
                var response = GetResponse(target, request => request.Method = WebRequestMethods.Http.Get);
                var status = (int)response.StatusCode;
                if (status >= 200 && status <= 299)
                {
                    return response;
                }

                // Location is read before Close; the closed response still travels in any
                // WebException so its status code can be reported.
                var location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                target = GetRedirectTarget(target, status, location, hops, validateHop, response);
                hops++;
            }
        }

        internal static Uri GetRedirectTarget(Uri current, int status, string? location, int hop,
            Func<string, Uri> validateHop, HttpWebResponse? response = null)
        {
            if (status is not (301 or 302 or 303 or 307 or 308) ||
                hop >= MaxRedirects ||
                string.IsNullOrEmpty(location) ||
                !Uri.TryCreate(current, location, out var next))
            {
                throw new WebException($"Unexpected HTTP status {status}.", null, WebExceptionStatus.ProtocolError,
                    response);
            }

            return validateHop(next.AbsoluteUri);
        }

        internal static string GetSafeHost(string? value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                ? $"{uri.Scheme}://{uri.Host}"
                : "<invalid>";
        }

        /// <summary>
        /// Builds text from the exception type plus status or codes only, leaving out Message.
        /// Example: a ProtocolError WebException holding an HTTP 404 response gives "WebException
        /// (ProtocolError, HTTP 404)", and an SDKException with code 7 gives "SDKException (code
        /// 7)".
        /// </summary>
        internal static string GetSafeError(Exception error)
        {
            ArgumentNullException.ThrowIfNull(error);
            if (error is WebException webError)
            {
                var detail = webError.Status.ToString();
                if (webError.Response is HttpWebResponse response)
                {
                    detail += ", HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                }

                return $"{error.GetType().Name} ({detail})";
            }

            if (error is SDKException sdkError)
            {
                return $"{error.GetType().Name} (code {sdkError.ErrorCode})";
            }

            return error.GetType().Name;
        }

        internal static bool IsForbiddenAddress(IPAddress? address)
        {
            if (address == null)
            {
                return true;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            if (IPAddress.IsLoopback(address))
            {
                return true;
            }

            var bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return bytes[0] == 0 ||
                       IpAddressRanges.IsRfc1918(address) ||
                       bytes[0] == 127 ||
                       IpAddressRanges.IsCgnat(address) ||
                       (bytes[0] == 169 && bytes[1] == 254) ||
                       bytes[0] >= 224;
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 refusals: a first 12 bytes of zeros (covering ::, ::1 and IPv4-compatible
                // forms), link-local, site-local, multicast, and fc00::/7. Masking the low bit of
                // the first byte makes that last check match both fc and fd.
                return bytes.Take(12).All(b => b == 0) ||
                       address.IsIPv6LinkLocal ||
                       address.IsIPv6SiteLocal ||
                       address.IsIPv6Multicast ||
                       (bytes[0] & 0xfe) == 0xfc;
            }

            // Any other address family is refused.
            return true;
        }

        /// <summary>
        /// Sends one request, trying each validated address in resolver order until one answers,
        /// then returns the response for the caller to dispose. A failure is retried only if the
        /// request stream was never opened, no TLS certificate check ran, another address remains
        /// and IsConnectionFailure accepts the error; otherwise the exception escapes.
        /// </summary>
        private static HttpWebResponse GetResponse(Uri target, Action<HttpWebRequest>? configure,
            Action<Stream>? writeBody = null)
        {
            // Re-parsed from OriginalString so that redirect targets and direct callers meet the
            // same URI rules as ValidateTransferUri.
            target = ParseTransferUri(target.OriginalString);
            // Resolved once per call. Each attempt connects to one of these literal addresses, so
            // a later DNS answer can't swap in an unchecked one.
            var candidateAddresses = ResolveValidatedAddresses(target);
            int? timeout = null;
            var elapsed = Stopwatch.StartNew();
            for (var index = 0; ; index++)
            {
                var request = Create(target, candidateAddresses[index]);
                // A unique group name for each attempt. It is set after configure runs, so the
                // callback can't replace it, and it is closed in finally.
                var groupName = "FileCopy:" + target.IdnHost + ":" + Guid.NewGuid().ToString("N");
                var bodyWritten = false;
                HttpWebResponse? successfulResponse = null;
                var tlsObserved = 0;
                ServicePoint? servicePoint = null;
                try
                {
                    configure?.Invoke(request);
                    request.ConnectionGroupName = groupName;
                    servicePoint = request.ServicePoint;
                    // The wrapper records that the handshake reached certificate validation. It
                    // then defers to an existing callback or, when there is none, accepts only a
                    // chain with no policy errors.
                    var existingCallback = request.ServerCertificateValidationCallback ??
                                           ServicePointManager.ServerCertificateValidationCallback;
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    {
                        Interlocked.Exchange(ref tlsObserved, 1);
                        return existingCallback == null ? errors == SslPolicyErrors.None : existingCallback(sender, certificate, chain, errors);
                    };
                    // The first attempt fixes the total budget from the request's Timeout, as
                    // configure left it; later attempts get only what remains. Example: a 100000
                    // ms budget with a first attempt that fails after 30000 ms leaves 70000 ms,
                    // and at 0 or less the call fails with Timeout.
                    if (timeout == null)
                    {
                        timeout = request.Timeout;
                        elapsed.Restart();
                    }
                    else if (timeout.Value != Timeout.Infinite)
                    {
                        var remaining = timeout.Value - elapsed.ElapsedMilliseconds;
                        if (remaining <= 0)
                        {
                            throw new WebException("Transfer request timed out.", WebExceptionStatus.Timeout);
                        }

                        request.Timeout = (int)remaining;
                    }

                    if (writeBody != null)
                    {
                        // bodyWritten is set once the stream opens, before writeBody runs, so even
                        // a partly sent body blocks a retry. The stream is disposed at the end of
                        // this block, before GetResponse.
                        using var stream = request.GetRequestStream();
                        bodyWritten = true;
                        writeBody(stream);
                    }

                    successfulResponse = (HttpWebResponse)request.GetResponse();
                    return successfulResponse;
                }
                catch (WebException exception) when (!bodyWritten &&
                                                     Volatile.Read(ref tlsObserved) == 0 &&
                                                     index + 1 < candidateAddresses.Length &&
                                                     IsConnectionFailure(exception))
                {
                    // The swallowed attempt's error response is closed, and the loop moves on to
                    // the next address.
                    exception.Response?.Close();
                }
                finally
                {
                    // Every attempt that didn't produce a response is aborted, including one whose
                    // exception escapes.
                    if (successfulResponse == null)
                    {
                        request.Abort();
                    }

                    servicePoint?.CloseConnectionGroup(groupName);
                }
            }
        }

        /// <summary>
        /// Targets the IP literal while the Host header carries the IDN host name. Redirects,
        /// default credentials and the system proxy are turned off, and a proxy is used only when
        /// one is configured and not bypassed for the original URI.
        /// </summary>
        private static HttpWebRequest Create(Uri target, IPAddress address)
        {
            var builder = new UriBuilder(target) { Host = address.ToString() };
            var request = WebRequest.CreateHttp(builder.Uri);
            request.Host = target.IdnHost;
            request.ConnectionGroupName = "FileCopy:" + target.IdnHost;
            request.AllowAutoRedirect = false;
            request.UseDefaultCredentials = false;
            request.Credentials = null;
            request.Proxy = null;
            if (IsProxyConfigured())
            {
                // A configured proxy that can't be obtained fails the request rather than letting
                // it go direct.
                var proxy = GetProxy() ?? throw new InvalidOperationException("The configured transfer proxy is unavailable.");
                if (!proxy.IsBypassed(target))
                {
                    request.Proxy = new WebProxy(proxy.GetProxy(target)) { Credentials = proxy.Credentials };
                }
            }

            return request;
        }

        private static IPAddress[] ResolveValidatedAddresses(Uri uri)
        {
            IPAddress[] addresses;
            try
            {
                addresses = ResolveHost(uri.IdnHost);
            }
            catch (SocketException)
            {
                throw new ArgumentException(RejectedMessage);
            }

            // A single forbidden address rejects the whole host rather than being filtered out; a
            // null or empty result is rejected too.
            if (addresses is not { Length: > 0 } || addresses.Any(IsForbiddenAddress))
            {
                throw new ArgumentException(RejectedMessage);
            }

            return addresses;
        }

        /// <summary>
        /// Accepts only absolute https URIs on the default port with a DNS host name, no user info,
        /// no fragment, and no whitespace, control or backslash characters. A query is allowed.
        /// </summary>
        private static Uri ParseTransferUri(string value)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) ||
                value.Contains('\\') ||
                !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !uri.IsDefaultPort ||
                uri.HostNameType != UriHostNameType.Dns ||
                uri.UserInfo.Length != 0 ||
                uri.Fragment.Length != 0)
            {
                throw new ArgumentException(RejectedMessage);
            }

            return uri;
        }

        private static bool IsConnectionFailure(WebException error)
        {
            // Retryable failures are a TCP connect failure with no response, or a proxy answering
            // CONNECT with 502 or 504.
            if (error.Status == WebExceptionStatus.ConnectFailure && error.Response == null)
            {
                return true;
            }

            if (error.Status == WebExceptionStatus.ProtocolError &&
                error.Response is HttpWebResponse response &&
                response.Method == "CONNECT")
            {
                return response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout;
            }

            return false;
        }

        private static string? TryNormalizeDomain(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // Leading dots are trimmed, so ".meldarix.com" and "meldarix.com" approve the same
                // names; an entry that fails normalization becomes null.
                return NormalizeDnsHost(value.Trim().TrimStart('.'));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Converts to lower-case ASCII, using punycode for non-ASCII labels, under STD3 rules and
        /// drops one trailing dot. The result must have at least two labels and at most 253
        /// characters, so "Example.COM" gives "example.com" while "localhost" fails.
        /// </summary>
        private static string NormalizeDnsHost(string value)
        {
            string host;
            try
            {
                host = new IdnMapping { UseStd3AsciiRules = true }.GetAscii(value).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("A valid DNS hostname is required.", nameof(value));
            }

            if (host.EndsWith(".", StringComparison.Ordinal))
            {
                host = host[..^1];
            }

            if (host.Length > 253 || !host.Contains('.') || Uri.CheckHostName(host) != UriHostNameType.Dns)
            {
                throw new ArgumentException("A valid fully qualified DNS hostname is required.", nameof(value));
            }
            return host;
        }
    }
