using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MeldaRix.Libraries.StorageCenter;
#if NETFRAMEWORK
using HttpRequest = System.Web.HttpRequest;
using HttpContextWrappers = MeldaRix.StorageCenter.Web.Shared;
#else
using Microsoft.AspNetCore.Http;
using HttpContextWrappers = MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
#endif

namespace MeldaRix.StorageCenter.Web.Shared
{
    public static class SharedUtils
    {
        private static readonly HttpContextWrappers.IHttpContextWrapper _httpContext =
            new HttpContextWrappers.HttpContextWrapper();

        public static readonly HashSet<string> AllowedClientQueryStringParameters = new HashSet<string>(
            new[]
            {
                "byteoffset", "details", "finish", "filehash", "filesize", "fmt", "forceunique", "hash", "index",
                "isbatch", "isbatchlast", "isresume", "pid", "raw", "respformat", "resumefilehash", "resumeindex",
                "resumeoffset", "title", "tool",
                "s"
            }, System.StringComparer.OrdinalIgnoreCase);

        public static string GetClientIpAddress()
        {
            return RefineIpAddress(GetClientIpAddress(HttpContextWrappers.HttpContextWrapper.Current.Request));
        }

        private static string GetClientIpAddress(HttpRequest request)
        {
            string ipAddress = string.Empty;

            if (request != null)
            {
                // The header may hold a comma-separated list; its first item is taken as the client address.
                string ipAddressFromHeader = request.Headers[Configuration.OriginClientIpRequestHeaderName].ToString();

                if (!string.IsNullOrEmpty(ipAddressFromHeader))
                {
                    return ipAddressFromHeader.Split(',')[0].Trim();
                }
                else
                {
                    ipAddress = request.Headers[Configuration.ClientHostIpRequestHeaderName];

                    ipAddress = ipAddress ?? _httpContext.UserHostAddress;
                }
            }

            return ipAddress;
        }

        public static void ParseQueryString(string queryString, ISet<string> allowedClientParameters, out NameValueCollection serverParameters, out NameValueCollection clientParameters)
        {
            // The client parameters follow the value of the "h" parameter.
            int clientParametersSeparatorPos = queryString.StartsWith("h=", System.StringComparison.OrdinalIgnoreCase) ? 0 : queryString.IndexOf("&h=");
            int clientParametersValueEndPos = clientParametersSeparatorPos >= 0
                ? queryString.IndexOf('&', clientParametersSeparatorPos + 3)
                : -1;

            string encodedClientParameters = string.Empty;
            if (clientParametersSeparatorPos >= 0 && clientParametersValueEndPos > 0)
            {
                encodedClientParameters = queryString.Substring(clientParametersValueEndPos + 1);

                // Normalized string skips client parameters suffix part.
                queryString = queryString.Substring(0, clientParametersValueEndPos);
            }

            serverParameters = System.Web.HttpUtility.ParseQueryString(queryString);

            clientParameters = new NameValueCollection();
            if (allowedClientParameters != null && allowedClientParameters.Any())
            {
                NameValueCollection parsedClientParameters = System.Web.HttpUtility.ParseQueryString(encodedClientParameters);
                foreach (string parameterName in parsedClientParameters.AllKeys.Intersect(allowedClientParameters, System.StringComparer.OrdinalIgnoreCase))
                {
                    clientParameters[parameterName] = parsedClientParameters[parameterName];
                }
            }
        }

        public static string RefineIpAddress(string clientAddress)
        {
            // Remove port number, if exists. Example: '203.0.113.26:1860' --> '203.0.113.26'
            // IPv6 addresses hold several colons and are kept whole.
            return string.IsNullOrWhiteSpace(clientAddress)
                ? clientAddress
                : clientAddress.IndexOf(':') != clientAddress.LastIndexOf(':')
                    ? clientAddress.Trim()
                    : clientAddress.Split(':')[0].Trim();
        }
    }
}
