/*
 * Implements the provider contract over Amazon S3 or a compatible store through one IAmazonS3
 * client, which the constructor creates and every call reuses. A NotFound answer becomes false in
 * FileExists and StorageHandlerFileNotFoundException in GetDownloadStream. CheckClientHealth turns
 * any service error into false.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using MeldaRix.Libraries.StorageInterfaces.Model;

namespace MeldaRix.Libraries.StorageInterfaces
{
    /// <summary>
    /// Amazon S3 or an S3-compatible service at a given endpoint.
    /// </summary>
    public class S3CloudStorageProvider : ICloudStorageProvider
    {
        private readonly IAmazonS3 _client;

        /// <param name="endpoint">Service URL of an S3-compatible store; empty for Amazon S3 itself.</param>
        public S3CloudStorageProvider(string accessKey, string secretKey, string endpoint, bool forcePathStyle)
        {
            // Path-style addressing puts the bucket in the URL path rather than in the host name,
            // as many S3-compatible servers expect.
            var config = new AmazonS3Config { ForcePathStyle = forcePathStyle };
            // A null or empty endpoint keeps the client's default Amazon S3 endpoint.
            if (!string.IsNullOrEmpty(endpoint))
            {
                config.ServiceURL = endpoint;
            }
            _client = new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
        }

        public async Task<bool> FileExists(string bucketName, string key)
        {
            try
            {
                // A metadata request checks presence without downloading the body; errors other
                // than NotFound propagate.
                await _client.GetObjectMetadataAsync(bucketName, key).ConfigureAwait(false);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public async Task UploadFile(FileUploadRequest request)
        {
            // The whole file at FilePath becomes the object and replaces any object under the same
            // key; UseChunkEncoding = false sends it without chunked payload signing.
            await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                FilePath = request.FilePath,
                UseChunkEncoding = false
            }).ConfigureAwait(false);
        }

        public async Task DeleteFile(Model.DeleteObjectRequest request)
        {
            // S3 reports success for an absent key too, so this behaves like DeleteIfExists in the
            // Azure provider.
            await _client.DeleteObjectAsync(request.BucketName, request.Key).ConfigureAwait(false);
        }

        public async Task<Stream> GetDownloadStream(string bucketName, string key)
        {
            try
            {
                var response = await _client.GetObjectAsync(bucketName, key).ConfigureAwait(false);
                // The caller must dispose the returned stream to release the connection.
                return response.ResponseStream;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                throw new StorageHandlerFileNotFoundException($"Object {bucketName}/{key} not found.", ex);
            }
        }

        public async Task<List<string>> GetContainerList()
        {
            var response = await _client.ListBucketsAsync().ConfigureAwait(false);
            return (response.Buckets ?? new List<S3Bucket>()).Select(b => b.BucketName).ToList();
        }

        public async Task<bool> CheckClientHealth(string containerName)
        {
            try
            {
                // MaxKeys = 1 limits the probe to at most one listed object, yet it still fails on
                // a missing bucket or rejected credentials.
                await _client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = containerName, MaxKeys = 1 }).ConfigureAwait(false);
                return true;
            }
            catch (AmazonS3Exception)
            {
                return false;
            }
        }
    }
}
