using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MeldaRix.Libraries.Exceptions
{
    /// <summary>
    /// An error that implies that something is wrong with the user's input
    /// </summary>
    [Serializable()]
    public class InvalidInputException : ApplicationException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public InvalidInputException() : base() { }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="input"></param>
        public InvalidInputException(string input) : base(string.Format("Invalid input: {0}", input)) { }
        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected InvalidInputException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
