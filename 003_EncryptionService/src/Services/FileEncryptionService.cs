/*
 * Encrypts one queued file on local storage and then checks the result by downloading it back.
 * EncryptItemAsync reads the item blob keys written by FileEncryptionQueueManagementService and
 * pulls the file from the cloud when the zone uses it. It also builds two folders: the persistent
 * storage folder and a parallel staging folder under persistentstorage-encrypted. The plaintext is
 * copied to staging and encrypted there, and the encrypted output replaces the plaintext in
 * persistent storage. ValidateEncryptedFile then compares the staged plaintext's checksum with the
 * file served by the download URL. A match removes the staged copy and swaps the cloud object; a
 * mismatch restores the plaintext.
 */
using EncryptionService.Exceptions;
using EncryptionService.Helpers;
using EncryptionService.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using System;
using System.IO;
using System.Threading.Tasks;
using EncryptionService.Services.CloudStorageOperations;

namespace EncryptionService.Services
{
    public class FileEncryptionService : IFileEncryptionService
    {
        /// <summary>
        /// Subfolder of the staging directory that receives validation downloads.
        /// </summary>
        const string DownloadFilePath = "downloads";

        private readonly IOnPremiseWrapper _onPremiseWrapper;
        private readonly IFileEncrypter _fileEncrypter;
        private readonly IApiHelper _apiHelper;
        private readonly IFileDownloaderService _fileDownloaderService;
        private readonly IChecksumCalculatorService _checksumCalculatorService;
        private readonly ICloudStorageOpService _cloudStorageOpService;

        /// <summary>
        /// Set by EncryptItemAsync and read later by EncryptFilesAndMoveSafelyAsync in the same
        /// call chain.
        /// </summary>
        private bool IsCloudEnabled;

        public FileEncryptionService(IFileEncrypter fileEncrypter, IOnPremiseWrapper onPrimiseWrapper, IApiHelper apiHelper, IFileDownloaderService fileDownloaderService, IChecksumCalculatorService checksumCalculatorService, ICloudStorageOpService cloudStorageOpService)
        {
            this._fileEncrypter = fileEncrypter ?? throw new ArgumentNullException(nameof(fileEncrypter));
            this._onPremiseWrapper = onPrimiseWrapper ?? throw new ArgumentNullException(nameof(onPrimiseWrapper));
            this._apiHelper = apiHelper ?? throw new ArgumentNullException(nameof(apiHelper));
            this._fileDownloaderService = fileDownloaderService ?? throw new ArgumentNullException(nameof(fileDownloaderService));
            this._checksumCalculatorService = checksumCalculatorService ?? throw new ArgumentNullException(nameof(checksumCalculatorService));
            this._cloudStorageOpService = cloudStorageOpService ?? throw new ArgumentNullException(nameof(cloudStorageOpService));
        }

        /// <summary>
        /// Returns true when the file was encrypted and validated, was already encrypted, or is
        /// multi-part. Returns false only when validation failed and the plaintext was restored.
        /// Invalid items and encryption errors throw instead.
        /// </summary>
        public async Task<bool> EncryptItemAsync(QueueItem item, bool useAES = true)
        {
            ValidateItem(item);

            var fileId = item.Item.GetFromItemBlob("itemId");
            var filePath = item.Item.GetFromItemBlob("filePath");
            var accountId = item.Item.GetFromItemBlob("accountId");
            var primaryStoragePath = item.Item.GetFromItemBlob("primaryStoragePath");
            var subdomain = item.Item.GetFromItemBlob("subdomain");

            (string persistantStoragePath, string filename) = SplitNameAndPathFromFilePath(filePath);
            LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Encrypting item filepath: " + filePath + ", QItem: " + item.Item.QItemID);
            string storageLocation = _onPremiseWrapper.GetStorageLocation();
            // The bucket name serves as a path segment in both local folders and in cloud
            // operations.
            string bucket = GetBucketName(primaryStoragePath);

            this.IsCloudEnabled = _onPremiseWrapper.IsCloudStorageEnabled();
            if (this.IsCloudEnabled)
            {
                // Fetches the file from the cloud before the local paths below are built and read.
                this._cloudStorageOpService.GetFileFromCloud(primaryStoragePath, filePath, bucket);
            }

            // The file on disk carries underscores where the queued name has dashes. For "ab-cd",
            // Filename is "ab_cd", while Filekey keeps "ab-cd", which is what the encrypter
            // receives.
            var filekey = filename.Replace("-", "_");
            var persistantStorageLocationDirectory = System.IO.Path.Combine(storageLocation, "persistentstorage", bucket, persistantStoragePath);
            var encryptionDirectoryPath = System.IO.Path.Combine(storageLocation, "persistentstorage-encrypted", bucket, persistantStoragePath);

            // Multi-part files are not encrypted and are reported as handled.
            if (!SplitFileName.IsMultiPartFilename(filekey))
            {
                var parameters = new EncryptionParameters
                {
                    PersistantStorageDirectoryPath = persistantStorageLocationDirectory,
                    EncryptionDirectoryPath = encryptionDirectoryPath,
                    FileId = fileId,
                    Filename = filekey,
                    Filekey = filename,
                    Bucket = bucket,
                    AccountId = accountId,
                    Subdomain = subdomain,
                    UseAES = useAES
                };
                return await EncryptFilesAndMoveSafelyAsync(item, parameters, filePath);
            }
            return true;
        }

        /// <summary>
        /// The steps keep at least one readable copy at all times. The encrypted file is copied
        /// into persistent storage before the plaintext there is deleted, and the staged plaintext
        /// is kept until validation chooses between clean-up and rollback.
        /// </summary>
        private async Task<bool> EncryptFilesAndMoveSafelyAsync(QueueItem item, EncryptionParameters parameters, string filePath)
        {
            // Already-encrypted files return true without any change.
            if (!CheckIfEncryptionNeeded(parameters))
            {
                LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "File is already encrypted " + parameters.FileId);
                return true;
            }

            var encryptedFilename = this.EncryptFile(item, parameters);
            var encryptedFilePathFromEncryptionDirectory = Path.Combine(parameters.EncryptionDirectoryPath, encryptedFilename);
            var encryptedFilePathForPersistantStorage = Path.Combine(parameters.PersistantStorageDirectoryPath, encryptedFilename);
            // Overwrite is allowed so that a leftover from an earlier run does not stop the move.
            File.Copy(encryptedFilePathFromEncryptionDirectory, encryptedFilePathForPersistantStorage, true);

            LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Encrypted file moved to: " + encryptedFilePathForPersistantStorage + ", QItem: " + item.Item.QItemID);
            File.Delete(encryptedFilePathFromEncryptionDirectory);
            LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Encrypted file deleted from: " + encryptedFilePathFromEncryptionDirectory + ", QItem: " + item.Item.QItemID);

            var unencryptedFilePathPersistantStorageLocation = Path.Combine(parameters.PersistantStorageDirectoryPath, parameters.Filename);
            // From here on, persistent storage holds only the encrypted file, and the staged copy
            // is the sole plaintext.
            File.Delete(unencryptedFilePathPersistantStorageLocation);

            // Validation uses the staged plaintext as its reference, so that file must not be
            // deleted before this call.
            var encryptedFileIsValid = await ValidateEncryptedFile(parameters);
            var unencryptedFilePathFromEncryptionDirectory = Path.Combine(parameters.EncryptionDirectoryPath, parameters.Filename);
            if (encryptedFileIsValid)
            {
                if (this.IsCloudEnabled)
                {
                    // The cloud copy is removed, and the path queued for upload, only after
                    // validation succeeds.
                    this._cloudStorageOpService.DeleteCloudFile(filePath);
                    this._cloudStorageOpService.AddToUploadQueue(filePath, parameters.Bucket);
                }

                File.Delete(unencryptedFilePathFromEncryptionDirectory);
                LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Deleted unencrypted file from: " + unencryptedFilePathFromEncryptionDirectory + ", QItem: " + item.Item.QItemID + " after successful validation");
                return true;
            }

            LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Unable to validate encrypted file, rolling back: " + unencryptedFilePathPersistantStorageLocation);
            // Rollback restores the staged plaintext to persistent storage, then removes the
            // encrypted copy and the staging file. This leaves the folder as it was before
            // encryption.
            File.Copy(unencryptedFilePathFromEncryptionDirectory, unencryptedFilePathPersistantStorageLocation, true);
            File.Delete(encryptedFilePathForPersistantStorage);
            File.Delete(unencryptedFilePathFromEncryptionDirectory);
            return false;
        }

        /// <summary>
        /// Returns the encrypted file's name relative to EncryptionDirectoryPath. If the encrypter
        /// returns a null or empty name, the staged copy is deleted and FilePathNullException is
        /// thrown. Every exception is logged with the file id and subdomain and rethrown.
        /// </summary>
        private string EncryptFile(QueueItem item, EncryptionParameters parameters)
        {
            try
            {
                var copiedFilePath = this.CopyFileToEncryptionDirectory(parameters);
                var encryptedFilename = this._fileEncrypter.Encrypt(copiedFilePath, parameters.EncryptionDirectoryPath, parameters.Bucket, parameters.AccountId, parameters.Filekey, parameters.UseAES);
                if (!String.IsNullOrEmpty(encryptedFilename))
                {
                    var encryptedFilePath = parameters.EncryptionDirectoryPath + "\\" + encryptedFilename;
                    LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Encrypted file filepath: " + encryptedFilePath + ", QItem: " + item.Item.QItemID);
                }
                else
                {
                    LogManager.WriteLog(LogLevel.Informational, LogMessageType.DebugMessage, "Encrypted file filepath is null, Deleting copied file: " + copiedFilePath + ", QItem: " + item.Item.QItemID);
                    File.Delete(copiedFilePath);
                    throw new FilePathNullException("Encrypted filepath cannot be null");
                }
                return encryptedFilename;
            }
            catch (Exception ex)
            {
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, string.Format("Exception: {0}; {1}: {2}; {3}: {4}", ex, "FileId", parameters.FileId, "Subdomain", parameters.Subdomain));
                throw;
            }
        }

        /// <summary>
        /// Trailing slashes of either kind are trimmed so the bucket works as a single Path.Combine
        /// segment.
        /// </summary>
        private string GetBucketName(string basePath)
        {
            return SFPathUtils.StripBasePath(basePath).TrimEnd('/', '\\');
        }

        /// <summary>
        /// Creates the staging directory on demand and overwrites any earlier staged copy. The
        /// returned path is the file that gets encrypted.
        /// </summary>
        private string CopyFileToEncryptionDirectory(EncryptionParameters parameters)
        {
            var filePath = Path.Combine(parameters.PersistantStorageDirectoryPath, parameters.Filename);
            var encryptionFilePath = Path.Combine(parameters.EncryptionDirectoryPath, parameters.Filename);
            if (!Directory.Exists(parameters.EncryptionDirectoryPath))
            {
                Directory.CreateDirectory(parameters.EncryptionDirectoryPath);
            }
            File.Copy(filePath, encryptionFilePath, true);
            return encryptionFilePath;
        }

        /// <summary>
        /// Splits at the last backslash (or platform separator) and trims leading backslashes from the directory.
        /// For example, "\a\b\f.txt" gives ("a\b", "f.txt"). A path with no separator makes
        /// Substring(0, -1) throw.
        /// </summary>
        private (string persistantStoragePath, string filename) SplitNameAndPathFromFilePath(string filePath)
        {
            var lastIndexOfSlash = filePath.LastIndexOfAny(new[] { '\\', Path.DirectorySeparatorChar });
            var path = filePath.Substring(0, lastIndexOfSlash).TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
            var name = filePath.Substring(lastIndexOfSlash + 1, filePath.Length - lastIndexOfSlash - 1);
            return (path, name);
        }

        /// <summary>
        /// Only a null value fails a key check; empty strings pass. The subdomain is not checked,
        /// so it may be null in later steps.
        /// </summary>
        private void ValidateItem(QueueItem item)
        {
            if (item.Item == null)
            {
                throw new ArgumentNullException("item", "item is Null");
            }
            if (item.Item.GetFromItemBlob("itemId") == null)
            {
                throw new ArgumentNullException("item", "ItemId is Null");
            }
            if (item.Item.GetFromItemBlob("filePath") == null)
            {
                throw new ArgumentNullException("item", "FilePath is Null");
            }
            if (item.Item.GetFromItemBlob("accountId") == null)
            {
                throw new ArgumentNullException("item", "AccountId is Null");
            }
            if (item.Item.GetFromItemBlob("primaryStoragePath") == null)
            {
                throw new ArgumentNullException("item", "BasePath is Null");
            }
        }

        /// <summary>
        /// Returns true only when both checksums match. Any failure in the URL lookup, the download
        /// or the hashing is logged and yields false, which leads to rollback.
        /// </summary>
        private async Task<bool> ValidateEncryptedFile(EncryptionParameters parameters)
        {
            string originalFileFullPath = Path.Combine(parameters.EncryptionDirectoryPath, parameters.Filename);
            string downloadFilePath = Path.Combine(parameters.EncryptionDirectoryPath, DownloadFilePath);
            string downloadFileFullPath = Path.Combine(downloadFilePath, parameters.Filename);

            try
            {
                Uri downloadUrl = await this._apiHelper.GetDownloadUrlAsync(parameters.FileId, parameters.Subdomain).ConfigureAwait(false);
                if (!Directory.Exists(downloadFilePath))
                {
                    Directory.CreateDirectory(downloadFilePath);
                }

                // The download lands in the downloads subfolder under the same file name, so it
                // never overwrites the staged plaintext.
                await this._fileDownloaderService.DownloadFileAsync(downloadUrl, downloadFileFullPath);

                string originalCheckSum = this._checksumCalculatorService.CalculateChecksum(originalFileFullPath);
                string downloadedFileChecksum = this._checksumCalculatorService.CalculateChecksum(downloadFileFullPath);

                LogManager.WriteLog1(LogLevel.Informational, LogMessageType.DebugMessage, "File downloaded successfully for validation, " +
                                    "Original File Path: " + originalFileFullPath + ", Original File Checksum: " + originalCheckSum + ", " +
                                    "Downloaded File Path: " + downloadFileFullPath + ", Downloaded File Checksum: " + downloadedFileChecksum);

                // The download is removed here, which happens only on the success path.
                File.Delete(downloadFileFullPath);

                return originalCheckSum == downloadedFileChecksum;
            }
            catch (Exception ex)
            {
                var exceptionMessage = string.Format("Encrypted file validation failed: {0}, Exception: {1}; {2}: {3}; {4}: {5}", originalFileFullPath, ex, "FileId", parameters.FileId, "Subdomain", parameters.Subdomain);
                LogManager.WriteLog(LogLevel.Error, LogMessageType.Exception, exceptionMessage);
                return false;
            }
        }

        /// <summary>
        /// True only when neither Filename + ".aenc" nor Filename + ".renc" exists in persistent
        /// storage.
        /// </summary>
        private bool CheckIfEncryptionNeeded(EncryptionParameters parameters)
        {
            var unencryptedFilePathPersistantStorageLocation = Path.Combine(parameters.PersistantStorageDirectoryPath, parameters.Filename);
            var aezEncryptedFilePathPersistantStorageLocation = unencryptedFilePathPersistantStorageLocation + ".aenc";
            var renEncryptedFilePathPersistantStorageLocation = unencryptedFilePathPersistantStorageLocation + ".renc";

            return !File.Exists(aezEncryptedFilePathPersistantStorageLocation) && !File.Exists(renEncryptedFilePathPersistantStorageLocation);
        }
    }
}
