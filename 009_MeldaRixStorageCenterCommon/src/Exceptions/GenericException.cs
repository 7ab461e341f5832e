/*
 * General ApplicationException subtype whose two constructors pass the message, and optionally an
 * inner exception, to the base.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Exceptions
{
    [Serializable]
    public class GenericException : ApplicationException
    {
        public GenericException(string message) : base(message)
        {
        }

        public GenericException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
