using System;

namespace EncryptionService.Exceptions
{
    /// <summary>
    /// Thrown when encrypting a file gives no output path.
    /// </summary>
    public class FilePathNullException : Exception
    {
        public FilePathNullException(string message) : base(message)
        {
        }
    }
}
