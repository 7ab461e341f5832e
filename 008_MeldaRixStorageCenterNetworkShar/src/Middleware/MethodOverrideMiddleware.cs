/*
 * Lets a POST request act as another HTTP verb named in the X-HTTP-Method-Override header. The
 * request's method is changed in place before the rest of the pipeline runs, so routing and later
 * handlers see the overridden verb.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    public class MethodOverrideMiddleware
    {
        /// <summary>
        /// Only these verbs can be chosen; a header naming any other value, such as POST or
        /// OPTIONS, leaves the method unchanged.
        /// </summary>
        private static readonly string[] _allowedHttpMethods = { "GET", "PUT", "DELETE", "PATCH", "MERGE" };
        private static readonly string _httpMethodHeader = "X-HTTP-Method-Override";

        private readonly RequestDelegate _next;

        public MethodOverrideMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var request = context.Request;

            if (request.Method == HttpMethods.Post && request.Headers.Keys.Contains(_httpMethodHeader))
            {
                // A missing value becomes an empty string, which matches none of the allowed
                // verbs.
                var methodValue = request.Headers[_httpMethodHeader].FirstOrDefault() ?? string.Empty;

                if (_allowedHttpMethods.Contains(methodValue, StringComparer.InvariantCultureIgnoreCase))
                {
                    // Matching ignores case, and canonicalizing turns, for example, delete into
                    // DELETE.
                    request.Method = HttpMethods.GetCanonicalizedValue(methodValue);
                }
            }

            await _next.Invoke(context);
        }
    }

    //-----------------------------------------------------------------------------
    // Extension method used to add the middleware to the HTTP request pipeline.
    //-----------------------------------------------------------------------------
    public static class MethodOverrideMiddlewareExtensions
    {
        public static IApplicationBuilder UseMethodOverride(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<MethodOverrideMiddleware>();
        }
    }
}
