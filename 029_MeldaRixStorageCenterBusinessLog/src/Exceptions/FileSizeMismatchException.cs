/*
 * Exception for a file whose size differs from the expected size; one constructor builds the
 * message from the path and both sizes.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Exceptions
{
    using System;

    [Serializable]
    public class FileSizeMismatchException : Exception
    {
        private const string DefaultMessage = "File size mismatch.";

        public FileSizeMismatchException(string message) : base(message)
        {
        }

        /// <summary>
        /// Example: a.bin, expected 10, got 7 gives "File size mismatch.. File a.bin -- expected 10
        /// bytes, got 7."
        /// </summary>
        public FileSizeMismatchException(string filePath, long expectedSize, long actualSize) : this($"{DefaultMessage}. File {filePath} -- expected {expectedSize} bytes, got {actualSize}.")
        {
        }
    }
}
