/*
 * Logs every unhandled action exception together with the request URI, and for JSON requests also
 * the request body. It then passes the context to
 * CommonExceptionFilter.CreateGenericInvalidPathException, which produces the response.
 */
namespace SharePointConnector
{
    using Microsoft.Extensions.Logging;

    using System;
    using System.IO;
    using System.Web;
    using System.Web.Http;
    using System.Web.Http.Filters;
    using Newtonsoft.Json;
    using Encoding = System.Text.Encoding;
    using SharePointConnector.Util;

    #region

    using System.Net.Http;
    using System.Web.Http.Controllers;

    using MeldaRix.Libraries.Constants;
    using MeldaRix.Libraries.Logging;
    using MeldaRix.StorageCenter.Common.Exceptions;

    #endregion

    public class SharePointExceptionLogFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILogger<SharePointExceptionLogFilterAttribute> _logger = new SzcLogger<SharePointExceptionLogFilterAttribute>();

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            _logger.LogError(actionExecutedContext.Exception, $"Request {actionExecutedContext.Request.RequestUri}");
            string contentType = HttpContext.Current.Request.Headers["Content-Type"];
            // The match is exact and case-sensitive, so "application/json; charset=utf-8" bodies
            // are not logged.
            if(contentType != null && contentType.Equals("application/json"))
            {
                actionExecutedContext.Request.Content.ReadAsStreamAsync().ContinueWith(t => {
                    // Rewinds the stream, because model binding has already read it to the end.
                    t.Result.Seek(0, SeekOrigin.Begin);
                    var textContent = new StreamReader(t.Result).ReadToEnd();
                    _logger.LogError("Content: " + textContent); 
                }).Wait();
            }
            CommonExceptionFilter.CreateGenericInvalidPathException(actionExecutedContext);
        }
    }
}
