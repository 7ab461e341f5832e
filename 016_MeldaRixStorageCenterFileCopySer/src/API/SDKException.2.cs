/*
 * Raised for API error replies; message joins operation and error text.
 */
using System;

namespace MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API
{
    internal class SDKException : Exception
    {
        public SDKException(string message, string response) : base(message + ":" + response) { }
    }
}
