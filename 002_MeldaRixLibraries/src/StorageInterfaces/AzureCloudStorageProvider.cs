/*
 * Implements the provider contract over Azure Blob storage, where each bucket name is a blob
 * container and each key is a blob name. One BlobServiceClient is built in the constructor from
 * the account name, key and endpoint, and every call shares it. Each method derives a container or
 * blob client from it on demand, so the class keeps no other state. An absent blob gives false
 * from FileExists, does nothing in DeleteFile and raises StorageHandlerFileNotFoundException from
 * GetDownloadStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using MeldaRix.Libraries.StorageInterfaces.Model;

namespace MeldaRix.Libraries.StorageInterfaces
{
    /// <summary>
    /// Azure Blob storage with a shared account key.
    /// </summary>
    public class AzureCloudStorageProvider : ICloudStorageProvider
    {
        private readonly BlobServiceClient _client;

        /// <param name="serviceUri">The account's blob endpoint, e.g. https://account.blob.core.windows.net/.</param>
        public AzureCloudStorageProvider(string accountName, string accountKey, Uri serviceUri)
        {
            _client = new BlobServiceClient(serviceUri, new StorageSharedKeyCredential(accountName, accountKey));
        }

        public async Task<bool> FileExists(string bucketName, string key)
        {
            var response = await _client.GetBlobContainerClient(bucketName).GetBlobClient(key).ExistsAsync().ConfigureAwait(false);
            return response.Value;
        }

        public async Task UploadFile(FileUploadRequest request)
        {
            var blob = _client.GetBlobContainerClient(request.BucketName).GetBlobClient(request.Key);
            // overwrite: true replaces a blob already stored under the key instead of throwing.
            await blob.UploadAsync(request.FilePath, overwrite: true).ConfigureAwait(false);
        }

        public async Task DeleteFile(DeleteObjectRequest request)
        {
            await _client.GetBlobContainerClient(request.BucketName).GetBlobClient(request.Key).DeleteIfExistsAsync().ConfigureAwait(false);
        }

        public async Task<Stream> GetDownloadStream(string bucketName, string key)
        {
            try
            {
                var blob = _client.GetBlobContainerClient(bucketName).GetBlobClient(key);
                var download = await blob.DownloadStreamingAsync().ConfigureAwait(false);
                // The caller owns the returned content stream and must dispose it; the blob is
                // read from the network as the stream is consumed.
                return download.Value.Content;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                // Only a 404 is translated, the same as in the S3 provider, so callers catch one
                // exception type for a missing object; any other failure propagates as
                // RequestFailedException.
                throw new StorageHandlerFileNotFoundException($"Blob {bucketName}/{key} not found.", ex);
            }
        }

        public async Task<List<string>> GetContainerList()
        {
            var names = new List<string>();
            await foreach (BlobContainerItem container in _client.GetBlobContainersAsync().ConfigureAwait(false))
            {
                names.Add(container.Name);
            }
            return names;
        }

        public async Task<bool> CheckClientHealth(string containerName)
        {
            // Returns true only when the container exists; an unreachable endpoint or a rejected
            // key throws instead of returning false.
            var response = await _client.GetBlobContainerClient(containerName).ExistsAsync().ConfigureAwait(false);
            return response.Value;
        }
    }
}
