/*
 * Defines the library's exception types for encryption failures, invalid input, invalid path
 * construction and passphrase updates.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace MeldaRix.Libraries.Exceptions
{
    [Serializable]
    public sealed class EncryptionException : Exception
    {
        public EncryptionException(string message) : base(message)
        {
        }

        public EncryptionException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    /// <summary>
    /// Exception thrown upon invalid input
    /// </summary>
    [Serializable]
    public class InvalidInputException : System.ApplicationException
    {
        #region Constructors

        public InvalidInputException() : base() { }

        /// <summary>
        /// The message is prefixed, so input "x/y" gives "Invalid input: x/y".
        /// </summary>
        public InvalidInputException(string input) : base(string.Format("Invalid input: {0}", input)) { }

        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo when it is
        /// deserialized.
        /// </summary>
        protected InvalidInputException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #endregion
    }

    /// <summary>
    /// Exception thrown upon invalid path
    /// </summary>
    [Serializable]
    public class InvalidPathException : System.Exception
    {
        #region Constructors

        public InvalidPathException() : base() { }

        /// <summary>
        /// The message is prefixed with "Invalid input while constructing path: " followed by the
        /// offending input.
        /// </summary>
        public InvalidPathException(string input) : base(string.Format("Invalid input while constructing path: {0}", input)) { }

        protected InvalidPathException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #endregion
    }

    [Serializable]
    public sealed class UpdatePassphraseException : Exception
    {
        public UpdatePassphraseException(string message) : base(message)
        {
        }
    }
}
