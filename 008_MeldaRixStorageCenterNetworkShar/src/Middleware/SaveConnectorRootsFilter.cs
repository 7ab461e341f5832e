/*
 * Runs after an MVC action. For a 200 response to a request that is not OPTIONS, it writes the
 * container built by ConnectorRootMiddleware back as one cookie per entry, so the roots are sent
 * again on later requests. Each cookie is named sfroot plus the entry id, holds the encoded
 * reference, is scoped to the request's PathBase and expires after one day.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    public class SaveConnectorRootsFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // The action runs first, so the container and the status code are read only after it
            // has finished.
            await next();

            // post request processing
            var httpContext = context.HttpContext;
            if (httpContext.Response.StatusCode == StatusCodes.Status200OK
                && httpContext.Request.Method != HttpMethods.Options)
            {
                var knownRoots = httpContext.Items["knownRoots"] as KnownRootsContainer;

                var cookiesToAdd = new List<ResponseCookie>();
                foreach (var key in knownRoots.Keys)
                {
                    // This is the same prefix that ConnectorRootMiddleware strips, so the next
                    // request reads each cookie back under the same id.
                    var name = "sfroot" + key;
                    var remoteReference = knownRoots[key];
                    var cookie = new ResponseCookie
                    {
                        Name = name,
                        Value = remoteReference.Encode(true),
                        Path = httpContext.Request.PathBase,
                        Secure = true,
                        HttpOnly = true,
                        SameSite = (int)SameSiteMode.None,
                        Expires = DateTime.Now.AddDays(1)
                    };
                    cookiesToAdd.Add(cookie);
                }

                // A single rootCookie from Items is written only when the container produced no
                // cookies.
                if (cookiesToAdd.Count == 0 && httpContext.Items.ContainsKey("rootCookie"))
                {
                    cookiesToAdd.Add(httpContext.Items["rootCookie"] as ResponseCookie);
                }

                if (cookiesToAdd.Count > 0)
                {
                    foreach (var cookietoadd in cookiesToAdd)
                    {
                        // Only the path and the expiry are copied from each ResponseCookie;
                        // Secure, HttpOnly and SameSite=None are fixed here.
                        var options = new CookieOptions
                        {
                            Path = cookietoadd.Path,
                            Secure = true,
                            HttpOnly = true,
                            SameSite = SameSiteMode.None,
                            Expires = cookietoadd.Expires
                        };
                        httpContext.Response.Cookies.Append(cookietoadd.Name, cookietoadd.Value, options);
                    }
                }
            }
        }
    }
}
