using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;

namespace MeldaRix.Libraries.Exceptions
{
    /// <summary>
    /// An error raised when making paths fails for whatever reason.
    /// </summary>
    [Serializable()]
    public class InvalidPathException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public InvalidPathException() : base() { }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="input"></param>
        public InvalidPathException(string input) : base(string.Format("Invalid input while constructing path: {0}", input)) { }
        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected InvalidPathException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
