/*
 * EnsureDirectoryExists throws this when a relative path has no directory name; both constructors
 * pass their arguments to ApplicationException.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Exceptions
{
    [Serializable]
    public class PathEmptyException : ApplicationException
    {
        public PathEmptyException(string message) : base(message)
        {
        }

        public PathEmptyException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
