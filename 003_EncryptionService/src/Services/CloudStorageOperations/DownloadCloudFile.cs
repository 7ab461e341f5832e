namespace EncryptionService.Services.CloudStorageOperations
{
    using System.IO;
    using global::EncryptionService.Wrappers;
    using MeldaRix.Libraries.StorageCenter;

    /// <summary>
    /// Makes sure a stored file whose primary copy is in cloud storage is in the local persistent storage,
    /// asking the storage center to copy it down when it is not.
    /// </summary>
    public class DownloadCloudFile : IDownloadCloudFile
    {
        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly CloudStorage _cloudStorage;
        private readonly IIOWrapper _ioWrapper;

        public DownloadCloudFile(IOnPremiseWrapper onPremiseWrapper, CloudStorage cloudStorage, IIOWrapper ioWrapper)
        {
            _onPremiseWrapper = onPremiseWrapper;
            _cloudStorage = cloudStorage;
            _ioWrapper = ioWrapper;
        }

        public string GetFileFromCloud(string basePath, string filePath, string bucket)
        {
            // On disk the file name carries underscores where its id has hyphens (as FileEncryptionService reads it).
            var relativePath = filePath.TrimStart('\\', '/').Replace('\\', Path.DirectorySeparatorChar);
            var localPath = Path.Combine(_onPremiseWrapper.GetStorageLocation(), "persistentstorage", bucket,
                Path.GetDirectoryName(relativePath), Path.GetFileName(relativePath).Replace("-", "_"));
            if (!_ioWrapper.IsFileExists(localPath))
            {
                LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, $"{nameof(GetFileFromCloud)}: copying {filePath} down from cloud storage");
                _cloudStorage.CopyFileToLocalCache(basePath, filePath);
            }
            return localPath;
        }
    }
}
