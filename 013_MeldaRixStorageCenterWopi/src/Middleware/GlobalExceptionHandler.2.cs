/*
 * Handles exceptions that escape the request pipeline. It logs the exception with the request's
 * WOPI action state, and logs it a second time with the raw body when the request declares JSON.
 * The response then ends with status 500 and a fixed reason phrase. If logging itself fails, that
 * error is caught and logged, and the finally block still writes the 500. Returning true tells
 * ASP.NET Core that the exception has been handled.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Logging;

using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.StorageCenter.Wopi.Extensions;

namespace MeldaRix.StorageCenter.Wopi.Middleware
{
    public class GlobalExceptionHandler : IExceptionHandler
    {
        private readonly ILogger<GlobalExceptionHandler> _logger;

        public GlobalExceptionHandler(ILogger<GlobalExceptionHandler> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #pragma warning disable CA1031 // Do not catch general exception types
        public async ValueTask<bool> TryHandleAsync(
            HttpContext httpContext,
            Exception exception,
            CancellationToken cancellationToken)
        {
            // This is fetched outside the try so the catch can reuse it. It is null when no action
            // state was stored, and then a null state is passed to the logger.
            var actionState = httpContext.GetWopiActionState();
            try
            {
                try
                {
                    _logger.LogError(exception, actionState?.ToRichLogState(httpContext.Request), "Exception is thrown");
                    // The match is exact apart from case, so a header such as "application/json;
                    // charset=utf-8" does not match and the body is not logged.
                    if (httpContext?.Request?.Headers["Content-Type"].FirstOrDefault()?.Equals("application/json", StringComparison.OrdinalIgnoreCase) ?? false)
                    {
                        // Length and Seek need a seekable body; on a stream that is not seekable
                        // they throw, and the inner catch logs that failure instead.
                        var length = (int)httpContext!.Request.Body.Length;
                        var bytes = new byte[length];
                        // This rewinds to the start, because the stream position may already be at
                        // the end if the body was read earlier in the pipeline.
                        httpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                        httpContext.Request.Body.Read(bytes, 0, length);
                        var requestBody = System.Text.Encoding.UTF8.GetString(bytes);
                        _logger.LogError(exception, actionState?.ToRichLogState(httpContext.Request, new Dictionary<string, object> { { "Content", requestBody } }), "Exception is thrown");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, actionState?.ToRichLogState(httpContext!.Request), "Exception filter threw exception");
                }
            }
            finally
            {
                // This runs whether logging succeeded or threw, so the client gets 500 in either
                // case.
                httpContext!.Response.StatusCode = 500;
                httpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseFeature>()!.ReasonPhrase = "An error occurred while processing the request";
                // CompleteAsync ends the response so that nothing later in the pipeline writes to
                // it.
                await httpContext.Response.CompleteAsync();
            }

            return true;
        }
        #pragma warning restore CA1031
    }
}
