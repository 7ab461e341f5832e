using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    /// <summary>
    /// Middleware that reads the connector session from the request cookie, puts it into the context
    /// and writes it back to the response.
    /// </summary>
    public class ConnectorSessionMiddleware
    {
        private readonly RequestDelegate _next;

        public ConnectorSessionMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// The key is read once and used both to read the session cookie and to write it back.
        /// </summary>
        public async Task InvokeAsync(HttpContext httpContext)
        {
            var encryptionKey = NSOnPremise.GetEncryptionKey();
            
            // The session may be null, for example without a usable cookie; no cookie is then
            // written back.
            var connectorSession = GetConnectorSessionFromRequest(httpContext, encryptionKey);
            
            PutConnectorSessionToContext(httpContext, connectorSession);
            // The cookie is set from OnStarting, the last point where response headers can still
            // be changed after the rest of the pipeline has run.
            RegisterCallbackToAddConnectorSessionToResponse(httpContext, connectorSession, encryptionKey);

            await _next.Invoke(httpContext);
        }

        private ConnectorSession GetConnectorSessionFromRequest(HttpContext httpContext, string encryptionKey)
        {
            return ConnectorUtils.GetConnectorSession(httpContext.Request.Cookies["CIFSConnector_SessionId"], encryptionKey);
        }

        private void PutConnectorSessionToContext(HttpContext httpContext, ConnectorSession connectorSession)
        {
            httpContext.Items["connectorSession"] = connectorSession;
        }

        /// <summary>
        /// Register callback on starting the response in pipeline.
        /// Whether connector session is modified in webapi, add it to the response.
        /// </summary>
        /// <param name="httpContext"></param>
        /// <param name="connectorSession"></param>
        /// <param name="encryptionKey"></param>
        private void RegisterCallbackToAddConnectorSessionToResponse(HttpContext httpContext, ConnectorSession connectorSession, string encryptionKey)
        {
            httpContext.Response.OnStarting(() =>
            {
                // Only 200 responses to non-OPTIONS requests refresh the cookie. Other responses
                // leave the browser's cookie as it was.
                if (httpContext.Response.StatusCode == StatusCodes.Status200OK 
                    && httpContext.Request.Method != HttpMethods.Options
                    && connectorSession != null)
                {
                    // Browsers require Secure for SameSite=None, which lets the cookie travel on
                    // cross-site requests. Expiry is one day from now, renewed on each successful
                    // response.
                    var options = new CookieOptions
                    {
                        Path = httpContext.Request.PathBase,
                        Secure = true,
                        HttpOnly = true,
                        SameSite = SameSiteMode.None,
                        Expires = DateTime.Now.AddDays(1)
                    };
                    httpContext.Response.Cookies.Append("CIFSConnector_SessionId", ConnectorUtils.SerializeSession(connectorSession, encryptionKey), options);
                }

                return Task.CompletedTask;
            });
        }
    }

    //-----------------------------------------------------------------------------
    // Extension method used to add the middleware to the HTTP request pipeline.
    //-----------------------------------------------------------------------------
    public static class ConnectorSessionExtensions
    {
        public static IApplicationBuilder UseConnectorSession(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ConnectorSessionMiddleware>();
        }
    }
}
