/*
 * Logs an unhandled request exception as one structured error, built from the request's WOPI
 * action state plus the exception type, stack trace and content details, then ends the response
 * with status 500. If building or writing that log fails, only the failing exception's type is
 * logged, and the 500 response still goes out.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Wopi.Extensions;

namespace MeldaRix.StorageCenter.Wopi.Middleware;

public class GlobalExceptionHandler : IExceptionHandler
{
    private readonly ILogger<GlobalExceptionHandler> _logger;

    public GlobalExceptionHandler(ILogger<GlobalExceptionHandler> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext,
        Exception exception,
        CancellationToken cancellationToken)
    {
        var wopiActionState = httpContext.GetWopiActionState();
        try
        {
            // With no action state on the context, the log starts from an empty dictionary; a key
            // that ToRichLogState already added would make the Add calls below throw into the
            // catch.
            var logState = wopiActionState?.ToRichLogState(httpContext.Request)
                           ?? new Dictionary<string, object>();
            logState.Add("ExceptionType", exception.GetType().FullName ?? exception.GetType().Name);
            logState.Add("StackTrace", exception.StackTrace ?? string.Empty);
            var contentType = httpContext.Request.ContentType;
            // Only the media type is kept, so "application/json; charset=utf-8" logs as
            // "application/json"; an unparsable value logs "<invalid>" and a missing one logs an
            // empty string.
            logState.Add("ContentType", MediaTypeHeaderValue.TryParse(contentType, out var parsedContentType)
                ? parsedContentType.MediaType ?? string.Empty
                : string.IsNullOrEmpty(contentType) ? string.Empty : "<invalid>");
            logState.Add("ContentLength", httpContext.Request.ContentLength?.ToString() ?? "unknown");
            _logger.LogError(logState, "Exception is thrown");
        }
        // lgtm [cs/catch-of-all-exceptions]
        catch (Exception ex)
        {
            _logger.LogError("Exception filter threw exception. ExceptionType: {ExceptionType}", ex.GetType().FullName);
        }
        finally
        {
            // Runs even when logging failed, so the status, the reason phrase and the completion
            // always happen; returning true afterwards marks the exception as handled.
            httpContext.Response.StatusCode = StatusCodes.Status500InternalServerError;
            var responseFeature = httpContext.Features.Get<IHttpResponseFeature>();
            if (responseFeature != null)
            {
                responseFeature.ReasonPhrase = "An error occurred while processing the request";
            }
            await httpContext.Response.CompleteAsync();
        }

        return true;
    }
}
