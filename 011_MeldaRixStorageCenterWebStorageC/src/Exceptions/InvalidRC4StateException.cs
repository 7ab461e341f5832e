/*
 * Exception type carrying a message about the state of an RC4 object.
 */
using System;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Exceptions;

public class InvalidRC4StateException : Exception
{
    public InvalidRC4StateException(string message) : base(message)
    {
    }
}
