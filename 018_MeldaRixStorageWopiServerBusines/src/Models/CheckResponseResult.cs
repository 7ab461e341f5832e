using System.Net;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Models
{
    /// <summary>
    /// A failed check: the status to answer with and, optionally, the error to report.
    /// </summary>
    public class CheckResponseResult
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public Error Error { get; set; }

        public CallingResult GetErrorResponse()
        {
            return new CallingResult
            {
                Status = false,
                StatusCode = (int)HttpStatusCode,
                Error = Error
            };
        }
    }
}
