/*
 * Message handler that, after the rest of the pipeline has run, rewrites error responses produced
 * from an ODataException into an OData-shaped 404 body. ODataExceptionPayload is the
 * code-and-message shape these error writers share.
 */
using MeldaRix.Api.Models;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace MeldaRix.Api.Web.Common
{
    public class ODataExceptionHandler : DelegatingHandler
    {
        protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {

            var result = await base.SendAsync(request, cancellationToken);

            // Only HttpError bodies naming ODataException are changed. The status always becomes
            // 404 whatever the exception's code was, the message moves under error, and the
            // exception type, message and stack trace entries are removed.
            if (!result.IsSuccessStatusCode && result.Content is ObjectContent<HttpError>)
            {
                HttpError error = ((ObjectContent<HttpError>)result.Content).Value as HttpError;
                if (error != null && error.ContainsKey("ExceptionType") && error["ExceptionType"].Equals(typeof(ODataException).FullName))
                {
                    result.StatusCode = HttpStatusCode.NotFound;
                    error.Add("error", new ODataExceptionPayload() { code = HttpStatusCode.NotFound, message = new ODataExceptionMessage() { value = (string)error["ExceptionMessage"] } });
                    error.Remove("ExceptionMessage");
                    error.Remove("ExceptionType");
                    error.Remove("Message");
                    error.Remove("StackTrace");
                }
            }

            return result;
        }
    }

    public class ODataExceptionPayload
    {
        public HttpStatusCode code { get; set; }
        public ODataExceptionMessage message { get; set; }
    }
}
