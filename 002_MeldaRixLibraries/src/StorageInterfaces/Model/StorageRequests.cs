/*
 * Request models that both storage providers take, and the exception they raise for a missing
 * object, so callers catch one type whichever provider is configured.
 */
using System;

namespace MeldaRix.Libraries.StorageInterfaces.Model
{
    /// <summary>
    /// Upload of the local file FilePath as object Key of container BucketName.
    /// </summary>
    public class FileUploadRequest
    {
        /// <summary>
        /// The provider reads this local path, so the file must exist when the upload runs.
        /// </summary>
        public string FilePath { get; set; }

        public string BucketName { get; set; }

        public string Key { get; set; }
    }

    public class DeleteObjectRequest
    {
        public string BucketName { get; set; }

        public string Key { get; set; }
    }

    [Serializable]
    public class StorageHandlerFileNotFoundException : Exception
    {
        public StorageHandlerFileNotFoundException(string message) : base(message)
        {
        }

        public StorageHandlerFileNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
