/*
 * Exception that carries the content length and the range header value that could not be
 * satisfied, with an optional message that defaults to null.
 */
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Exceptions
{
    public class RangeNotSatisfiableException : Exception
    {
        public RangeNotSatisfiableException(long contentLength, string headerValue, string message = null) : base(message)
        {
            this.ContentLength = contentLength;
            this.HeaderValue = headerValue;
        }

        public long ContentLength { get; private set; }
        public string HeaderValue { get; private set; }
    }
}
