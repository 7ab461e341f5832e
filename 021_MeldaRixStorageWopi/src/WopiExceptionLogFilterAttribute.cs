/*
 * Handles exceptions thrown by Web API actions. Each one is logged with the request's stored
 * state, and when the request body is JSON it is logged a second time with the body text attached.
 * Whatever happens while logging, the finally block replaces the response with a 500 carrying a
 * fixed message, so the client sees no exception details.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using MeldaRix.Storage.Wopi.Context;
using MeldaRix.Storage.Wopi.Extensions;
using MeldaRix.Storage.Wopi.Operations;

namespace MeldaRix.Storage.Wopi
{
    /// <summary>
    /// This class encapsulates exception filtering (for unhandled Exceptions that are returned as InternalServerError to the client). 
    /// This filter serves the following purposes:
    /// 1. It logs all unhandled exceptions to a configured logger.
    /// 2. It replaces the response with an InternalServerError error response.
    /// </summary>
    public class WopiExceptionLogFilterAttribute : ExceptionFilterAttribute
    {
        private readonly IWopiLogger<WopiExceptionLogFilterAttribute> _log = Logger.GetWopiLogger<WopiExceptionLogFilterAttribute>();

        /// <inheritdoc />
        public override void OnException(HttpActionExecutedContext context)
        {
            // Context and request are null-checked, so missing state only drops the rich log
            // fields.
            var state = context.ActionContext?.Request?.GetWopiActionState();

            try
            {
                _log.LogError(context.Exception, state?.ToRichLogState(context.ActionContext), "Exception is thrown");
                // MediaType excludes parameters, so a body typed application/json; charset=utf-8
                // still matches, in any letter case.
                if (context.Request.Content?.Headers?.ContentType?.MediaType != null
                    && context.Request.Content.Headers.ContentType.MediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // The body stream is rewound because it may already have been read. Wait
                    // blocks until this log entry is written, before the finally block replaces
                    // the response.
                    context.Request.Content.ReadAsStreamAsync().ContinueWith(t =>
                    {
                        t.Result.Seek(0, SeekOrigin.Begin);
                        var jsonContent = new StreamReader(t.Result).ReadToEnd();
                        _log.LogError(context.Exception, state?.ToRichLogState(context.ActionContext, new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "Content", jsonContent }
                        }), "Exception is thrown");
                    }).Wait();
                }
            }
            catch (Exception e)
            {
                // Errors raised while logging, including from reading the body, are logged and go
                // no further.
                _log.LogError(e, state?.ToRichLogState(context.ActionContext), "Exception filter threw exception");
            }
            finally
            {
                context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "An error occurred while processing the request");
            }
        }
    }
}
