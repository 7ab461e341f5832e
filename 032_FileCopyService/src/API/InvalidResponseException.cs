using System;

namespace FileCopyService.API
{
    /// <summary>
    /// Carries only a message; no inner exception is kept.
    /// </summary>
    class InvalidResponseException : Exception
    {
        //
        // Summary:
        //     Initializes a new instance of the System.Exception class with a specified error
        //     message.
        //
        // Parameters:
        //   message:
        //     The message that describes the error.
        public InvalidResponseException(string message)
            : base(message)
        {
            // Empty
        }
    }
}
