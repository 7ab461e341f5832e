/*
 * Each helper changes the given response in place, setting the status code and, when one is given,
 * the reason phrase. It returns that same object, so a caller can write return
 * WopiHttpResponse.ReturnLockMismatch(response). All of them go through SetStatus, giving 404 for
 * an unknown file, 409 for a lock conflict, 500 for a server error and 501 for an unsupported
 * request.
 */
using System.Net;
using System.Net.Http;

namespace MeldaRix.Storage.Wopi.Models.Http
{
    /// <summary>
    /// Sets the WOPI status (and reason) on a response message and returns it.
    /// </summary>
    public static class WopiHttpResponse
    {
        /// <summary>
        /// Passes no reason, so only the status becomes 200 and the phrase is not set here.
        /// </summary>
        public static HttpResponseMessage ReturnSuccess(HttpResponseMessage response)
        {
            return SetStatus(response, HttpStatusCode.OK, null);
        }

        /// <summary>
        /// A null or empty reasonPhrase gives a 400 and leaves the phrase unchanged.
        /// </summary>
        public static HttpResponseMessage ReturnBadRequest(HttpResponseMessage response, string reasonPhrase)
        {
            return SetStatus(response, HttpStatusCode.BadRequest, reasonPhrase);
        }

        public static HttpResponseMessage ReturnFileUnknown(HttpResponseMessage response)
        {
            return SetStatus(response, HttpStatusCode.NotFound, "File Unknown/User Unauthorized");
        }

        public static HttpResponseMessage ReturnLockMismatch(HttpResponseMessage response)
        {
            return SetStatus(response, HttpStatusCode.Conflict, "Lock mismatch/Locked by another interface");
        }

        public static HttpResponseMessage ReturnServerError(HttpResponseMessage response)
        {
            return SetStatus(response, HttpStatusCode.InternalServerError, "Server Error");
        }

        public static HttpResponseMessage ReturnUnsupported(HttpResponseMessage response)
        {
            return SetStatus(response, HttpStatusCode.NotImplemented, "Unsupported");
        }

        /// <summary>
        /// No new message is created; the content and headers of the response passed in are kept.
        /// </summary>
        private static HttpResponseMessage SetStatus(HttpResponseMessage response, HttpStatusCode statusCode, string reasonPhrase)
        {
            response.StatusCode = statusCode;
            // Null and empty reasons are both skipped, rather than setting an empty phrase.
            if (!string.IsNullOrEmpty(reasonPhrase))
            {
                response.ReasonPhrase = reasonPhrase;
            }
            return response;
        }
    }
}
