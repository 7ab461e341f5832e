using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Api.Web.Common.MessageHandlers
{
    /// <summary>
    /// Lets a POST carry another method in X-HTTP-Method-Override (the Web API 2 form of the
    /// connector's MethodOverrideMiddleware). Only the first header value is used, matched
    /// case-insensitively against the list; any other value leaves the request a POST.
    /// </summary>
    public class MethodOverrideHandler : DelegatingHandler
    {
        private static readonly string[] _allowedHttpMethods = { "GET", "PUT", "DELETE", "PATCH", "MERGE" };
        private static readonly string _httpMethodHeader = "X-HTTP-Method-Override";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Post && request.Headers.Contains(_httpMethodHeader))
            {
                var methodValue = request.Headers.GetValues(_httpMethodHeader).FirstOrDefault() ?? string.Empty;

                if (_allowedHttpMethods.Contains(methodValue, StringComparer.InvariantCultureIgnoreCase))
                {
                    request.Method = new HttpMethod(methodValue.ToUpperInvariant());
                }
            }

            return base.SendAsync(request, cancellationToken);
        }
    }
}
