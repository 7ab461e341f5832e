/*
 * Rewrites selected failures into one OData 404 response, so a forbidden resource and a missing
 * one look the same to the caller. CreateGenericInvalidPathException runs after an action and
 * handles two cases. An existing ODataException has its code and message rewritten. File-system,
 * security and cryptography exceptions get a new ODataException. The response is replaced only in
 * those two cases; any other exception leaves the context untouched.
 */
using MeldaRix.Api.Models;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;

namespace SharePointConnector
{
    /// <summary>
    /// Common Exception Filter
    /// </summary>
    public class CommonExceptionFilter
    {
        /// <summary>
        /// Create Generic Invalid Path message for user consumption.
        /// </summary>
        /// <param name="context">Http action Executed Context</param>
        public static void CreateGenericInvalidPathException(HttpActionExecutedContext context)
        {
            ODataException odataEx = null;
            if (context.Exception is ODataException)
            {
                odataEx = (ODataException)context.Exception;
                // Both 403 and 404 become 404 with the same text. Other ODataException codes, such
                // as 401, keep their own code and message but still get written as the response
                // below.
                if ((odataEx.code == HttpStatusCode.Forbidden) ||
                    (odataEx.code == HttpStatusCode.NotFound))
                {
                    odataEx.code = HttpStatusCode.NotFound;
                    odataEx.message.value = "Resource Not Found OR Invalid Request";
                }
            }
            else if ((context.Exception is System.IO.FileNotFoundException) ||
                                    (context.Exception is System.IO.DriveNotFoundException) ||
                                    (context.Exception is System.IO.DirectoryNotFoundException) ||
                                    (context.Exception is System.Security.SecurityException) ||
                                    (context.Exception is System.Security.Cryptography.CryptographicUnexpectedOperationException) ||
                                    (context.Exception is System.Security.Cryptography.CryptographicException))
            {
                // Only the listed exception types reach here; the original exception's message is
                // dropped in favour of the generic text.
                odataEx = new ODataException(HttpStatusCode.NotFound, "Resource Not Found OR Invalid Request");
            }

            if (odataEx != null)
            {
                // The ODataException itself is serialized as the body, using its possibly
                // rewritten code. When odataEx stays null, for example for an ArgumentException,
                // Response is not set here.
                context.Response = context.Request.CreateResponse(odataEx.code, odataEx);
            }
        }
    }
}
