using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageInterfaces.Model;

namespace MeldaRix.Libraries.StorageInterfaces
{
    /// <summary>
    /// Object storage (Azure Blob or S3) holding the storage center's files: a container (bucket)
    /// of objects named by key.
    /// </summary>
    public interface ICloudStorageProvider
    {
        Task<bool> FileExists(string bucketName, string key);

        Task UploadFile(FileUploadRequest request);

        Task DeleteFile(DeleteObjectRequest request);

        /// <summary>
        /// Opens the object for reading; throws StorageHandlerFileNotFoundException when it does not exist.
        /// </summary>
        Task<Stream> GetDownloadStream(string bucketName, string key);

        Task<List<string>> GetContainerList();

        /// <summary>
        /// True when the account answers and the container exists.
        /// </summary>
        Task<bool> CheckClientHealth(string containerName);
    }
}
