/*
 * Turns an ODataException into a response with its own status code and the exception as body; any
 * other exception becomes a 500 with a generic message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

using MeldaRix.Api.Models;

namespace SharePointConnector.OData
{
    public class ODataExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            ODataException odataException = actionExecutedContext.Exception as ODataException ?? new ODataException(HttpStatusCode.InternalServerError, "An error occurred. Please try again.");
            actionExecutedContext.Response = actionExecutedContext.Request.CreateResponse(odataException.code, odataException);
        }
    }
}
