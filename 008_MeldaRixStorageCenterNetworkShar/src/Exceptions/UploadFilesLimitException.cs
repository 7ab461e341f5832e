/*
 * Sealed, serializable exception that carries only the message it is given and adds no fields.
 */
using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Exceptions
{
    [Serializable]
    public sealed class UploadFilesLimitException : Exception
    {
        public UploadFilesLimitException(string message) : base(message) { }
    }
}
