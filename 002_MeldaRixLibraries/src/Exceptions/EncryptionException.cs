/*
 * Sealed, serializable exception that carries a message and, through its second constructor, an
 * inner exception so a caught failure can be wrapped with context.
 */
using System;
using System.Security.Permissions;

namespace MeldaRix.Libraries.Exceptions
{
    [Serializable]
    public sealed class EncryptionException : Exception
    {
        public EncryptionException(string message)
            : base(message)
        {
        }

        public EncryptionException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
