using System;

namespace FileCopyService.API
{
    /// <summary>
    /// Thrown by GetSDKResponse when the server's JSON reply reports an error.
    /// </summary>
    class SDKException : Exception
    {
        //
        // Summary:
        //     Initializes a new instance of the System.Exception class with a specified error
        //     message.
        //
        // Parameters:
        //   message:
        //     The message that describes the error.
        public SDKException(string message, String response)
            : base(message + ":" + response)
        {
            // Empty
        }
    }
}
