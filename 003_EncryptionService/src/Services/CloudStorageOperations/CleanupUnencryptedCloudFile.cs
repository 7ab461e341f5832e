/*
 * Deletes the cloud object that backs a storage path, or each part object of a multi-part file, in
 * the bucket named by the source storage configuration. DeleteCloudFile checks that cloud storage
 * is on and that the path is non-empty. It then turns each path into an object key through
 * GetCloudBlobKey, probes whether the object exists and deletes only what is present. Failures are
 * logged with the path and rethrown to the caller.
 */
namespace EncryptionService.Services.CloudStorageOperations
{
    using MeldaRix.Libraries.Common.Extensions;
    using MeldaRix.Libraries.StorageCenter;
    using MeldaRix.Libraries.StorageCenter.PathSelection;
    using MeldaRix.Libraries.StorageCenter.SplitFile;
    using MeldaRix.Libraries.StorageCenter.StorageConfig;
    using MeldaRix.Libraries.StorageInterfaces;
    using MeldaRix.Libraries.StorageInterfaces.Model;
    using System;

    public class CleanupUnencryptedCloudFile : ICleanupUnencryptedCloudFile
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;

        private readonly ICloudStorageProvider _provider;

        private readonly IStorageConfigWrapper _storageConfigWrapper;

        /// <summary>
        /// Each null dependency is replaced by a newly built default instance rather than rejected.
        /// </summary>
        public CleanupUnencryptedCloudFile(
            IOnPremiseWrapper onPremiseWrapper,
            ICloudStorageProvider cloudStorageProvider,
            IStorageConfigWrapper storageConfigWrapper)
        {
            this._onPremiseWrapper = onPremiseWrapper ?? new OnPremiseWrapper();
            this._provider = cloudStorageProvider ?? StorageUtils.GetNewCloudStorageProvider();
            this._storageConfigWrapper = storageConfigWrapper ?? new StorageConfigWrapper();
        }

        public void DeleteCloudFile(string filePath)
        {
            // The zone check comes first, so in a zone without cloud storage even an empty path
            // raises this ArgumentException rather than ArgumentNullException.
            if (!this._onPremiseWrapper.IsCloudStorageEnabled())
            {
                throw new System.ArgumentException("This zone does not have cloud storage enabled");
            }

            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                DeleteObjectRequest request = new DeleteObjectRequest();

                // The bucket is set once on the shared request; only Key changes per part below.
                request.BucketName = this._storageConfigWrapper.GetSource().GetContainerName();
                // A multi-part name expands into one path per part, and each part is deleted on
                // its own. Parts whose object is absent are skipped without error, so a repeated
                // call only removes what is left.
                if (SplitFileName.IsMultiPartFilename(filePath))
                {
                    string[] multipartFileDirPaths = SplitFileName.GetMultiPartFilePaths(filePath);
                    foreach (string dirPath in multipartFileDirPaths)
                    {
                        request.Key = GetCloudBlobKey(dirPath);
                        // Probing first turns deletion of an object that is already gone into a
                        // no-op instead of a provider call.
                        if (this._provider.FileExists(request.BucketName, request.Key).ExecuteSync())
                        {
                            this._provider.DeleteFile(request).ExecuteSync();
                            LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, $"{nameof(this.DeleteCloudFile)}: Deleted blob/object {request.Key} successfully");
                        }
                    }
                }
                else
                {
                    request.Key = GetCloudBlobKey(filePath);
                    LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, $"{nameof(this.DeleteCloudFile)}: Deleting blob/object {request.Key} from Cloud...");
                    if (this._provider.FileExists(request.BucketName, request.Key).ExecuteSync())
                    {
                        this._provider.DeleteFile(request).ExecuteSync();
                        LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, $"{nameof(this.DeleteCloudFile)}: Deleted blob/object {request.Key} successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging so callers still see the failure.
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, $"{nameof(this.DeleteCloudFile)} Exception thrown while deleting the Item from Cloud: {filePath}, Exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Builds the provider key from a path. Splitting drops empty entries, so leading or
        /// doubled separators vanish before the components are recombined. At least two components
        /// are needed, and the last must begin with "fi" or "ch". For example, [dir, fi1] yields a
        /// key, while [fi1] alone or [dir, x1] throws ArgumentException.
        /// </summary>
        private static string GetCloudBlobKey(string filePathOnCloud)
        {
            string[] pathComponents = filePathOnCloud.Split(new[] { PathSelector.SFPathSeparatorChar }, System.StringSplitOptions.RemoveEmptyEntries);
            if (pathComponents.Length < 2)
            {
                throw new ArgumentException("Parameter does not have enough subdirectories in path", nameof(filePathOnCloud));
            }

            string fileIdWithSuffix = pathComponents[pathComponents.Length - 1];
            if (!fileIdWithSuffix.StartsWith("fi") && !fileIdWithSuffix.StartsWith("ch"))
            {
                throw new ArgumentException($"File id in parameter is invalid: {fileIdWithSuffix}", nameof(filePathOnCloud));
            }

            return PathSelector.ConvertSFFilePathToKey(SFPathUtils.CombineSFPath(pathComponents));
        }
    }
}
