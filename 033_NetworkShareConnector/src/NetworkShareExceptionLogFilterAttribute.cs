/*
 * Logs a failed Web API request's exception with its URI. When the Content-Type header is exactly
 * application/json, it also logs the request body. It then passes the context to
 * CommonExceptionFilter.CreateGenericInvalidPathException.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Web.Common;
using MeldaRix.Libraries.Logging;
using System;
using System.IO;
using System.Web.Http.Filters;

namespace NetworkShareConnector
{
    public class NetworkShareExceptionLogFilterAttribute : ExceptionFilterAttribute
    {
        readonly ILogger<NetworkShareExceptionLogFilterAttribute> _logger = new SzcLogger<NetworkShareExceptionLogFilterAttribute>();
        
        public override async void OnException(HttpActionExecutedContext context)
        {
            _logger.LogError(context.Exception, $"Request {context.Request.RequestUri}");
			var contentType = System.Web.HttpContext.Current.Request.Headers["Content-Type"];

			// The match is exact and case-sensitive, so "application/json; charset=utf-8" skips
			// the body logging.
			if (contentType != null && contentType.Equals("application/json"))
			{
				context.Request.Content.ReadAsStreamAsync().ContinueWith(t =>
				{
					// Rewinds so the whole body is read even after an earlier reader left the
					// stream at its end.
					t.Result.Seek(0, SeekOrigin.Begin);
					var body = new StreamReader(t.Result).ReadToEnd();
					_logger.LogError($"Content: {body}");
				}).Wait();
			}

			CommonExceptionFilter.CreateGenericInvalidPathException(context);
        }
    }
}
