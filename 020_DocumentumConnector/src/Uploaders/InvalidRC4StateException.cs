/*
 * Exception carrying a message about an invalid RC4 state.
 */
using System;

namespace DocumentumConnector.Uploaders
{
    public class InvalidRC4StateException : Exception
    {
        public InvalidRC4StateException(string message) : base(message)
        {
        }
    }
}
