/*
 * Exception that carries a fully rendered error body as its Message, together with the content
 * type of the request's output format; ApiHelper.WriteError throws it.
 */
using System;

namespace MeldaRix.StorageCenter.Web.Shared.Exceptions
{
    public class ApiHelperException : Exception
    {
        public string ContentType { get; }

        public ApiHelperException(string message, string contentType)
            : base(message)
        {
            ContentType = contentType;
        }
    }
}
