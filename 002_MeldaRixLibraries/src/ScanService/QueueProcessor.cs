/*
 * Pulls scan jobs from a queue and classifies each referenced file in parallel, then reports the
 * result back through SfApiClient. Process fetches the items and fans them out to ProcessItem.
 * ProcessItem drops items past the retry limit, takes a lock and parses the pipe-delimited data
 * blob. It then locates the stored file, fetching it from cloud storage and decrypting it when
 * needed, and hands a read stream to the configured provider. The item is deleted unless an
 * exception escapes, and temporary cached and decrypted copies are removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.ScanService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;

namespace MeldaRix.Libraries.ScanService
{
    public class QueueProcessor : IQueueProcessor
    {
        private static readonly ILogger<QueueProcessor> _logger = new SzcLogger<QueueProcessor>();
        private readonly IQueueApiClient _client;
        private readonly int _maxQueueProcessingThreads;
        private readonly IFileClassificationProvider _scanProvider;
        private readonly IMeldaRixAuthService _meldaRixAuthService;

        /// <summary>
        /// Items whose numeric version exceeds this value are deleted without being scanned.
        /// </summary>
        private readonly int _maxQueueItemRetries;
        /// <summary>
        /// When no auth service is passed, a new MeldaRixAuthService is used; it is only read when
        /// an item has no meldarixhost.
        /// </summary>
        public QueueProcessor(QueueProcessorEntity queueProcessorEntity, IQueueApiClient queueApiClient, IMeldaRixAuthService meldaRixAuthService = null)
        {
            _client = queueApiClient;
            _maxQueueProcessingThreads = queueProcessorEntity.MaxQueueProcessingThreads;
            _scanProvider = queueProcessorEntity.FileClassificationProviderBase;
            _maxQueueItemRetries = queueProcessorEntity.MaxQueueItemRetries;
            _meldaRixAuthService = meldaRixAuthService ?? new MeldaRixAuthService();
        }

        public void Process()
        {
            _logger.LogDebug("processing queue items...");

            List<QueueItem> queueItems = new List<QueueItem>();
            try
            {
                // A failure while fetching the queue is logged only at debug level and treated as
                // an empty queue, so Process returns without error.
                queueItems = _client.GetQueueItems().ToList();
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Get queue returned exception.");
            }
            if (queueItems.Count <= 0)
            {
                return;
            }

            _logger.LogInformation("processing. items: {0}", queueItems.Count);
            Stopwatch timer = Stopwatch.StartNew();
            // At most _maxQueueProcessingThreads items run at once; -1 removes the limit and 0
            // makes ParallelOptions throw. Every worker shares the same provider instance, so
            // GetClassification is called concurrently.
            Parallel.ForEach(queueItems,
                new ParallelOptions { MaxDegreeOfParallelism = _maxQueueProcessingThreads }, queueItem =>
                {
                    try
                    {
                        IFileClassificationProvider scanProvider = _scanProvider;
                        ProcessItem(queueItem, scanProvider);
                    }
                    catch (Exception e)
                    {
                        // Exceptions rethrown by ProcessItem stop here, so one failing item is
                        // logged and the rest of the batch continues.
                        _logger.LogError(e, "Id: " + queueItem.id);
                    }
                });
            TimeSpan totalTime = TimeSpan.FromMilliseconds(timer.ElapsedMilliseconds);
            // Average seconds per item: 12,000 ms over 4 items gives 12000 / 4000 = 3.000. Count
            // is at least one here, so there is no division by zero.
            double sec = (totalTime.TotalMilliseconds) / (queueItems.Count * 1000.0);
            _logger.LogInformation("completed. items: {0} total time: {1:g} rate: {2:0.000} sec/item",
                queueItems.Count, totalTime, sec);
        }

        private void ProcessItem(QueueItem queueItem, IFileClassificationProvider scanProvider)
        {
            _logger.LogInformation("entry. item={0} blob={1} user={2}",
                queueItem.id, queueItem.DataBlob, queueItem.UserID);

            // The version string acts as an attempt count. With a limit of 3, version 4 is deleted
            // unscanned while 3 is still processed. A non-numeric version is never dropped by this
            // check.
            if (int.TryParse(queueItem.version, out int queueItemVersion) && queueItemVersion > _maxQueueItemRetries)
            {
                _logger.LogWarning("item: {0} will be deleted as Max retries have been reached for this queue item.", queueItem.id);
                _client.DeleteQueueItem(queueItem.id);
                return;
            }

            // A failed lock returns without scanning or deleting the item.
            if (!_client.LockQueueItem(queueItem))
            {
                _logger.LogWarning("item: {0} will be skipped. failed to acquire lock", queueItem.id);
                return;
            }

            // These flags decide what the finally block removes. success gates the scan,
            // cleanupCachedFile together with removeFile gates deleting a cloud-fetched copy, and
            // encryptedFile with fileToScan gates deleting the decryption folder.
            bool encryptedFile = false;
            bool success = true;
            string fileToScan = null;
            bool cleanupCachedFile = false;

            bool removeFile = false;
            // Both calls run outside the try. A blob without a filepath or bucket therefore throws
            // straight to Process, without the item log below and without the queue delete.
            var fileData = GetFileData(queueItem.DataBlob);
            var filePath = GetPersistentStorageFilePath(fileData);
            try
            {
                // A cloud copy is pulled into the local cache only when no plain, .aenc or .s3enc
                // file exists. The cached copy is marked for cleanup even if the copy never
                // appeared.
                if (OnPremise.IsCloudStorageEnabled() && !FileExists(filePath))
                {
                    new CloudStorage().CopyFileToLocalCache(fileData.basepath, fileData.filepath);
                    if (!FileExists(filePath))
                    {
                        _logger.LogError("Failed to retrieve the File:{0} QueueItemId:{1}", filePath, queueItem.id);
                        success = false;
                    }
                    cleanupCachedFile = true;
                }

                // The plain file wins over the encrypted forms, and .aenc is checked before
                // .s3enc. For encrypted files, filePath gains the suffix, so later logging and
                // cleanup refer to the encrypted file.
                if (File.Exists(filePath))
                {
                    fileToScan = filePath;
                }
                else if (File.Exists(filePath + ".aenc"))
                {
                    encryptedFile = true;
                    filePath += ".aenc";
                }
                else if (File.Exists(filePath + ".s3enc"))
                {
                    encryptedFile = true;
                    filePath += ".s3enc";
                }
                else
                {
                    _logger.LogWarning("qitem: {0} file not found: {1}", queueItem.id, filePath);
                    success = false;
                }

                if (encryptedFile)
                {
                    var fileInfo = new FileInfo(filePath);
                    if (success)
                    {
                        // Decryption writes a new file into a fresh temporary folder and returns
                        // null on failure; that folder is deleted in the finally block through
                        // fileToScan's directory.
                        var decryptedFile = ScanUtils.GetDecryptedFile(fileInfo, fileData.filepath, fileData.bucket);
                        if (decryptedFile == null || !decryptedFile.Exists)
                        {
                            _logger.LogError("failed to decrypt file: {0} qitem: {1}", filePath, queueItem.id);
                            success = false;
                        }
                        else
                        {
                            fileToScan = decryptedFile.FullName;
                        }
                    }
                }

                if (success)
                {
                    // When the queue item has no user, the file owner is looked up instead; that
                    // lookup yields an empty string when it fails.
                    var userId = string.IsNullOrEmpty(queueItem.UserID)
                            ? SfApiClient.GetUserIdForItem(fileData.fileid, fileData.meldarixhost)
                            : queueItem.UserID;
                    var breadcrumbs = SfApiClient.GetItemBreadcrumbs(fileData.fileid, userId, fileData.meldarixhost);

                    // Null breadcrumbs mean the API reported the item not found. The file is then
                    // not scanned, but the item is still deleted from the queue below.
                    if (breadcrumbs != null)
                    {
                        var userEmail = SfApiClient.GetUserEmail(userId, fileData.meldarixhost);

                        var uploadLocationVirtualPath = GetVirtualFilePath(breadcrumbs.Concat(new[] { fileData.filename }), fileData.meldarixhost);
                        _logger.LogInformation($"file: {filePath} user: {userId} email: {userEmail} vpath: {uploadLocationVirtualPath} fileToScan: {fileToScan}");
                        // The stream stays open only while the provider classifies and the status
                        // is written. removeFile is set only after both finish without throwing.
                        using (var fileStream = new FileStream(fileToScan, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            var request = new FileClassificationRequest
                            {
                                ContentStream = fileStream, //the avscanner itself will make another lock to self that should be ok
                                UploadLocation = uploadLocationVirtualPath, // Path to your document
                                UserIdentity = userEmail, // User email
                                UserIpAddress = fileData.clientip
                            };

                            var classification = scanProvider.GetClassification(request);

                            _logger.LogInformation("file: {0} classification: {1}", filePath, classification.ClassificationLevel);
                            // The provider's feature type decides whether a DLP status or an
                            // antivirus status is written.
                            SfApiClient.SetScanStatus(fileData.fileid, classification.ClassificationLevel, scanProvider.FeatureType, userId, fileData.meldarixhost);

                            removeFile = true;
                        }
                    }
                    else
                    {
                        _logger.LogWarning("file: {0}. failed to get breadcrumbs, will not be scanned", filePath);
                    }
                }

                // Reached on every path that does not throw, including a missing file, failed
                // decryption and absent breadcrumbs, so those items are removed rather than
                // retried.
                _client.DeleteQueueItem(queueItem.id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "item: {0} file path: {1}",
                    queueItem.id, filePath);
                // Rethrowing skips the queue delete above, so the item stays queued, and Process
                // logs the exception again.
                throw;
            }
            finally
            {
                // A cloud-fetched cache copy is removed only after a completed classification.
                // filePath may carry the .aenc or .s3enc suffix here, in which case the encrypted
                // cache file is the one deleted.
                if (cleanupCachedFile && removeFile && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                // Removes the whole temporary folder created by GetDecryptedFile, since fileToScan
                // points into it whenever encryptedFile is set and decryption produced a file.
                if (encryptedFile && fileToScan != null && File.Exists(fileToScan))
                {
                    var directory = Path.GetDirectoryName(fileToScan);
                    if (directory != null)
                    {
                        Directory.Delete(directory, true);
                    }
                }
            }

            _logger.LogDebug("exit. {0}", queueItem.id);
        }

        /// <summary>
        /// Uses HTTPS with the blob's host when one is present, otherwise the auth service's base
        /// URL. Segments are joined with slashes, so Folder, Sub and report.pdf give the path
        /// Folder/Sub/report.pdf.
        /// </summary>
        private Uri GetVirtualFilePath(IEnumerable<string> itemBreadcrumbs, string hostName = null)
        {
            UriBuilder builder = string.IsNullOrEmpty(hostName) ? new UriBuilder(_meldaRixAuthService.GetMeldaRixUrl()) : new UriBuilder(Uri.UriSchemeHttps, hostName);
            builder.Path = string.Join("/", itemBreadcrumbs);
            return builder.Uri;
        }

        /// <summary>
        /// Builds the path as StorageLocation, the persistent directory name, bucket, the directory
        /// of filepath and the file name. Only the file name has hyphens turned into underscores,
        /// so bucket b1 with filepath ab/c-d/x-y.bin ends in b1/ab/c-d/x_y.bin.
        /// </summary>
        private string GetPersistentStorageFilePath(FileData fileData)
        {
            if ((fileData == null) || (fileData.filepath == null))
            {
                throw new ArgumentException("Invalid or missing file path");
            }
            var localFileName = Path.GetFileName(fileData.filepath).Replace('-', '_');
            return Path.Combine(new[] {
                        V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().StorageLocation,
                        StorageCenter.PathSelection.PathSelector.PersistentStorageDirName,
                        fileData.bucket,
                        Path.GetDirectoryName(fileData.filepath),
                        localFileName });
        }

        /// <summary>
        /// Reports whether GetQueue completes; any exception is logged at debug level and gives
        /// false.
        /// </summary>
        private bool QueueExists()
        {
            try
            {
                _client.GetQueue();
                return true;
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Exception");
                return false;
            }
        }

        /// <summary>
        /// Splits on '|' and then '='. Pieces that do not split into exactly two parts, such as a
        /// value containing '=', are ignored, and absent keys come back null. For example,
        /// bucket=b1|filepath=a/b|junk yields bucket b1, filepath a/b and nulls elsewhere. Lookups
        /// ignore key case, and a repeated key returns its values joined by commas.
        /// </summary>
        private static FileData GetFileData(string dataBlob)
        {
            string[] parts = dataBlob.Split('|');

            var nameValues = new System.Collections.Specialized.NameValueCollection();
            foreach (string part in parts)
            {
                var subparts = part.Split('=');
                if (subparts.Length == 2)
                    nameValues.Add(subparts[0], subparts[1]);
            }

            return new FileData
            {
                bucket = nameValues["bucket"],
                filepath = nameValues["filepath"],
                filename = nameValues["fileName"],
                fileid = nameValues["fileid"],
                userid = nameValues["userid"],
                clientip = nameValues["clientip"],
                basepath = nameValues["basepath"],
                meldarixhost = nameValues["meldarixhost"]
            };
        }

        /// <summary>
        /// True when the plain file or either encrypted variant exists at the path.
        /// </summary>
        private static bool FileExists(string filePath)
        {
            return File.Exists(filePath) || File.Exists(filePath + ".aenc") || File.Exists(filePath + ".s3enc");
        }
    }

    public static class QueryExtensions
    {
        /// <summary>
        /// Adds a fixed X-SFAPI-Proxy header, then blocks on ExecuteAsync with a token that is
        /// never cancelled and returns the result synchronously.
        /// </summary>
        public static T ExecuteWithNoZkRedirect<T>(this Api.Client.Requests.IQuery<T> query) where T : class
        {
            return query.AddHeader("X-SFAPI-Proxy", "proxyaddress").ExecuteAsync(new System.Threading.CancellationToken()).ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
