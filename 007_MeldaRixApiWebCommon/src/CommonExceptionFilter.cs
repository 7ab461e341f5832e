/*
 * Turns selected failures into one uniform not-found OData error response, so a forbidden resource
 * and a missing one produce the same reply. An ODataException with code Forbidden or NotFound is
 * rewritten in place. File-system, security and cryptographic exceptions get a new not-found
 * exception. In both cases context.Response is replaced with a payload holding the code and
 * message.
 */
using MeldaRix.Api.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Web.Http.Filters;

namespace MeldaRix.Api.Web.Common
{
    public class CommonExceptionFilter
    {
        public static void CreateGenericInvalidPathException(HttpActionExecutedContext context)
        {
            ODataException oDataException = null;
            if (context.Exception is ODataException)
            {
                oDataException = (ODataException)context.Exception;
                // Other ODataException codes, such as 400 or 500, keep their code and message but
                // still reach the response-writing step below.
                if (oDataException.code == System.Net.HttpStatusCode.Forbidden || oDataException.code == System.Net.HttpStatusCode.NotFound)
                {
                    oDataException.code = System.Net.HttpStatusCode.NotFound;
                    oDataException.message.value = "Resource Not Found OR Invalid Request";
                }
            }
            else
            {
                if (context.Exception is FileNotFoundException
                    || context.Exception is DriveNotFoundException
                    || context.Exception is DirectoryNotFoundException
                    || context.Exception is SecurityException
                    || context.Exception is CryptographicUnexpectedOperationException
                    || context.Exception is CryptographicException)
                {
                    oDataException = new ODataException(HttpStatusCode.NotFound, "Resource Not Found OR Invalid Request");
                }
            }
            // Any other exception type leaves oDataException null, so context.Response is left as
            // it was.
            if (oDataException != null)
            {
                ODataExceptionPayload oDataExceptionPayload = new ODataExceptionPayload() { code = oDataException.code, message = oDataException.message };
                context.Response = context.Request.CreateResponse(oDataExceptionPayload.code, oDataExceptionPayload);
            }
        }
    }
}
