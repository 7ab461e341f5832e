/*
 * Sealed, serializable exception that carries only a message; it has no inner-exception or
 * parameterless constructor.
 */
using System;
using System.Security.Permissions;

namespace MeldaRix.Libraries.Exceptions
{
    [Serializable]
    public sealed class UpdatePassphraseException : Exception
    {
        public UpdatePassphraseException(string message)
            : base(message)
        {
        }
    }
}
