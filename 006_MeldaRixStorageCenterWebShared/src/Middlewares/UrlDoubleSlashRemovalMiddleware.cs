/*
 * Middleware that collapses "//" in the request path to "/" before later middleware and routing
 * see the path. It logs the old and new path at debug level, then always passes the request on.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Shared.Middlewares;

public class UrlDoubleSlashRemovalMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<UrlDoubleSlashRemovalMiddleware> _logger;

    public UrlDoubleSlashRemovalMiddleware(RequestDelegate next, ILogger<UrlDoubleSlashRemovalMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        if (path.Value?.Contains("//") ?? false)
        {
            // For example, "/files//report" becomes "/files/report". Replace makes a single
            // left-to-right pass.
            context.Request.Path =
                new PathString(path.Value.Replace("//", "/"));
            _logger.LogDebug($"Removing double slashes from {path.Value}, new path: {context.Request.Path}");
        }

        await _next.Invoke(context);
    }
}
