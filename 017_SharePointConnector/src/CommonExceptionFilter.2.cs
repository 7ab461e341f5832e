/*
 * Turns an exception thrown by a Web API action into an OData error response. An existing
 * ODataException with code 403 or 404 is rewritten to 404, and listed file, security and
 * cryptography exceptions become a new 404 ODataException.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;

namespace SharePointConnector
{
	public class CommonExceptionFilter
	{
		public static void CreateGenericInvalidPathException(HttpActionExecutedContext context)
		{
			ODataException exception = null;

			if (context.Exception is ODataException){
				// all established ODataException  => Must be cast to an ODataException from oData.Utils
				exception = (ODataException)context.Exception;
				// If the Connector Knows. It's safe to Throw a 404
				if (exception.code == System.Net.HttpStatusCode.Forbidden || exception.code == System.Net.HttpStatusCode.NotFound)
				{
					// Forbidden and NotFound end up with the same 404 code and text, so a caller
					// cannot tell a denied resource from a missing one.
					exception.code = System.Net.HttpStatusCode.NotFound;
					exception.message.value = "Resource Not Found OR Invalid Request";
				}
			}
			else if (context.Exception is FileNotFoundException
				|| context.Exception is DriveNotFoundException
				|| context.Exception is DirectoryNotFoundException
				|| context.Exception is SecurityException
				|| context.Exception is System.Security.Cryptography.CryptographicUnexpectedOperationException
				|| context.Exception is CryptographicException)
			{
				exception = new ODataException(code: HttpStatusCode.NotFound, msg: "Resource Not Found OR Invalid Request");
			}

			// exception stays null for any other exception type, so the response is left as it
			// was.
			if (exception != null)
			{
				context.Response = context.Request.CreateResponse<ODataException>(exception.code, exception);
			}
		}
	}
}
