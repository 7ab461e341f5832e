/*
 * Exception for storage provider failures, built from a message alone or from a message that wraps
 * the underlying exception.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Exceptions
{
    using System;

    [Serializable]
    public class StorageProviderException : Exception
    {
        public StorageProviderException(string message) : base(message)
        {
        }

        public StorageProviderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
