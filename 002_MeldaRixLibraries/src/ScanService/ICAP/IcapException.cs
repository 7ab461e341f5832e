using System;

namespace MeldaRix.Libraries.ScanService.ICAP
{
    /// <summary>
    /// Represents errors that occur during ICAP operations.
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class IcapException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IcapException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public IcapException(string message)
            : base(message)
        {
        }
    }
}
