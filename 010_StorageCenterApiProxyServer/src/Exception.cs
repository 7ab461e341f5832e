/*
 * Turns unhandled Web API exceptions into JSON error payloads and writes them to the log. The
 * handler starts from a 500 payload built from the exception message. When the exception is a
 * protocol-error WebException carrying an HTTP response, the handler takes that response's status
 * code, description and URI. If the upstream body is JSON, it also takes the upstream payload's
 * decrypted message, error log and entity. The logger records the inbound request, any upstream
 * response details and the exception through log4net. WebApiConfig adds the logger and replaces
 * the default handler with this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;

namespace StorageCenter.Api.Proxy.Server
{
    public class ProxyExceptionHandler : ExceptionHandler
    {
        /// <summary>
        /// This is the same global JSON formatter instance that WebApiConfig configures, so
        /// upstream error bodies are read with the startup serializer settings.
        /// </summary>
        private readonly MediaTypeFormatter _jsonFormatter = GlobalConfiguration.Configuration.Formatters.JsonFormatter;
        public override Task HandleAsync(ExceptionHandlerContext context, CancellationToken cancellationToken)
        {
            // A null context, a missing exception or a cancelled request produces no custom
            // payload, and only the base handler runs.
            if (context != null && context.Exception != null && !cancellationToken.IsCancellationRequested)
            {
                // start off by setting a dumb generic error response.
                Exception exception = context.Exception;
                ODataExceptionPayload response = new ODataExceptionPayload
                {
                    code = HttpStatusCode.InternalServerError,
                    message = new ODataExceptionMessage
                    {
                        value = exception.Message
                    },
                    errorLog = new List<string> { string.Format("Exception: {0}", exception.Message) }
                };

                // if any of the inbound exceptions are web exceptions, they may include
                // additional inner exception details which we can present the caller with
                if (exception is WebException)
                {
                    WebException webEx = exception as WebException;
                    // The WebException status is appended in parentheses. For example, message
                    // "Failed" with status ProtocolError becomes "Failed(ProtocolError)".
                    response.message.value += string.Format("({0})", webEx.Status);
                    // Only protocol errors carry an upstream HTTP response. That response's status
                    // code then replaces the default 500.
                    if (webEx.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse innerResponse = webEx.Response as HttpWebResponse;
                        if (innerResponse != null)
                        {
                            response.code = innerResponse.StatusCode;
                            // The status description is prefixed, so the message above becomes
                            // "Not Found: Failed(ProtocolError)" for a 404. The upstream request
                            // URI is added to the error log.
                            response.message.value = string.Format("{0}: {1}", innerResponse.StatusDescription, response.message.value);
                            response.errorLog.Add(string.Format("Request: {0}", innerResponse.ResponseUri));

                            // if the inner exception is a json formatted, read in and propagate inner response to outter response.
                            if (innerResponse.ContentType.ToLowerInvariant().StartsWith("application/json"))
                            {
                                // Any failure while reading or decoding the upstream body is
                                // swallowed. The payload built from the status line is then kept
                                // as it is.
                                try
                                {
                                    using (Stream stream = innerResponse.GetResponseStream())
                                    {
                                        // This blocks on the asynchronous read. A body that does
                                        // not deserialize to the payload type gives null and
                                        // leaves the response unchanged.
                                        ODataExceptionPayload odataResponse = _jsonFormatter.ReadFromStreamAsync(typeof(ODataExceptionPayload), stream, null, null, cancellationToken).Result as ODataExceptionPayload;
                                        if (odataResponse != null)
                                        {
                                            if (odataResponse.message != null)
                                            {
                                                response.message = odataResponse.message;
                                                // The upstream message object replaces the built one
                                                // entirely, dropping the description and status
                                                // prefix. Its text is decrypted before it reaches
                                                // the caller.
                                                response.message.value = ProxyServiceHelpers.DecryptString(response.message.value);
                                            }

                                            if (odataResponse.errorLog != null)
                                            {
                                                // Upstream log lines are appended after the local
                                                // ones. The caller sees the local exception line,
                                                // then the request URI, then the upstream entries.
                                                response.errorLog.AddRange(odataResponse.errorLog);
                                            }

                                            response.entity = odataResponse.entity;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore exception
                                }
                            }
                        }
                    }
                }

                // create an odataException here and propagate the exception members to caller
                var odataEx = exception as ODataException ?? new ODataException(response.code, response.message.value, null);
                // An exception that is already an ODataException keeps its own status code for the
                // HTTP response, even if the payload's code field differs. Any other exception
                // uses the payload's code.
                context.Result = new ResponseMessageResult(context.Request.CreateResponse(odataEx.code, response));
            }

            return base.HandleAsync(context, cancellationToken);
        }
    }

    /// <summary>
    /// Error body shape used in both directions: the handler reads it from upstream responses and
    /// writes it to callers. The lower-case property names serve as the JSON field names.
    /// </summary>
    public class ODataExceptionPayload
    {
        public HttpStatusCode code { get; set; }
        public ODataExceptionMessage message { get; set; }
        public ODataObject entity { get; set; }
        public List<string> errorLog { get; set; }
    }

    /// <summary>
    /// Writes one log entry per unhandled exception. The entry combines the inbound method and URI,
    /// any upstream response URI and status, and the exception with its stack trace.
    /// </summary>
    public class UnhandledExceptionLogger : ExceptionLogger
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(UnhandledExceptionLogger));
        public override Task LogAsync(ExceptionLoggerContext context, CancellationToken cancellationToken)
        {
            if (context != null && !cancellationToken.IsCancellationRequested)
            {
                var buffer = new System.Text.StringBuilder("LogAsync() exception. ");
                if (context.Request != null)
                {
                    buffer.AppendFormat("Request: {0} {1}{2}", context.Request.Method, context.Request.RequestUri, Environment.NewLine);
                }

                if (context.Exception is WebException)
                {
                    WebException webEx = context.Exception as WebException;
                    // Upstream details are logged only for protocol errors whose response is an
                    // HttpWebResponse. Other WebExceptions log just the request line and the
                    // exception.
                    if (webEx.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse innerResponse = webEx.Response as HttpWebResponse;
                        if (innerResponse != null)
                        {
                            buffer.AppendFormat("Outbound request: {0}{1}", innerResponse.ResponseUri, Environment.NewLine);
                            buffer.AppendFormat("Status: {0},{1}{2}", innerResponse.StatusCode, innerResponse.StatusDescription, Environment.NewLine);
                        }
                    }
                }

                buffer.AppendFormat("{0}{1}{2}", context.Exception, Environment.NewLine, context.Exception.StackTrace);
                Logger.Error(buffer);
            }

            return base.LogAsync(context, cancellationToken);
        }
    }
}
