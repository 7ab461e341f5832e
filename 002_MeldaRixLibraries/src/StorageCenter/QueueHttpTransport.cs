/*
 * Accepts a queue endpoint only if it is an absolute HTTP or HTTPS address on localhost or a
 * loopback IP, with no user info or fragment. Both ways of building a client, a bare
 * HttpWebRequest or the WebClient subclass, run that check, clear the proxy and turn off automatic
 * redirects. The WebClient rejects 3xx responses itself, while callers of CreateRequest must pass
 * the response to ThrowIfRedirect.
 */
using System;
using System.Net;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Shared HTTP transport for queue traffic. The heartbeat WebClient and
    /// queue poller both use this so the transport rules cannot drift.
    /// </summary>
    public static class QueueHttpTransport
    {
        public static Uri ValidateUri(string address)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment)
                || !IsLoopbackHost(uri))
            {
                throw new ArgumentException(
                    "Queue endpoint must use HTTP or HTTPS with localhost or a loopback IP address, without credentials or a fragment.",
                    nameof(address));
            }

            return uri;
        }

        public static HttpWebRequest CreateRequest(string address)
        {
            HttpWebRequest request = WebRequest.CreateHttp(ValidateUri(address));
            // With no proxy, the request goes straight to the loopback host instead of through any
            // configured proxy.
            request.Proxy = null;
            // With automatic redirects off, a redirect comes back as a 3xx response, which
            // ThrowIfRedirect rejects.
            request.AllowAutoRedirect = false;
            return request;
        }

        public static WebClient CreateWebClient()
        {
            return new DirectQueueWebClient();
        }

        public static void ThrowIfRedirect(HttpWebResponse response)
        {
            if (IsRedirect(response))
            {
                throw new InvalidOperationException("Queue endpoint redirects are not allowed.");
            }
        }

        private sealed class DirectQueueWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                // This checks the address WebClient is about to request, including one combined
                // with BaseAddress.
                ValidateUri(address.AbsoluteUri);
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
                request.Proxy = null;
                request.AllowAutoRedirect = false;
                return request;
            }

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                HttpWebResponse response = (HttpWebResponse)base.GetWebResponse(request);
                if (IsRedirect(response))
                {
                    // The response is disposed here because the caller never receives it.
                    response.Dispose();
                    throw new InvalidOperationException("Queue endpoint redirects are not allowed.");
                }

                return response;
            }
        }

        private static bool IsRedirect(HttpWebResponse response)
        {
            // Status codes 300 to 399 count as redirects; for example 302 fails, while 400 passes
            // through.
            return response.StatusCode >= HttpStatusCode.MultipleChoices
                && response.StatusCode < HttpStatusCode.BadRequest;
        }

        private static bool IsLoopbackHost(Uri uri)
        {
            // The name comparison ignores case and does no DNS lookup, so any other host name
            // fails.
            if (string.Equals(uri.DnsSafeHost, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IPAddress.TryParse(uri.DnsSafeHost, out IPAddress address) && IPAddress.IsLoopback(address);
        }
    }
}
