/*
 * Exception type carrying the lock service's error message when a request fails.
 */
using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Exceptions
{
    [Serializable]
    public sealed class CicoClientException : Exception
    {
        public CicoClientException(string message) : base(message) { }
    }
}
