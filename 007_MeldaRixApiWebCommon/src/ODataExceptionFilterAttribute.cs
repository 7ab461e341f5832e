/*
 * Exception filter that turns every failed action into an OData error response. An ODataException
 * keeps its code and message, and any other exception becomes a 500 with a fixed generic message.
 */
using MeldaRix.Api.Models;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

namespace MeldaRix.Api.Web.Common
{
    public class ODataExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            ODataException oDataException = null;
            if (actionExecutedContext.Exception is ODataException)
            {
                oDataException = (ODataException)actionExecutedContext.Exception;
            }
            else
            {
                // The original exception's message and type are not placed in the response.
                oDataException = new ODataException(HttpStatusCode.InternalServerError, "An error occurred. Please try again.");
            }
            ODataExceptionPayload payload = new ODataExceptionPayload() { code = oDataException.code, message = oDataException.message };
            actionExecutedContext.Response = actionExecutedContext.Request.CreateResponse(payload.code, payload);
        }
    }
}
