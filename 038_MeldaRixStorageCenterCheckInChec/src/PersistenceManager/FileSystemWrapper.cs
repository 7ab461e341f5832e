/*
 * Runs file-system operations for the service as the service account. Each public method, with the
 * identity taken from `_winIdentityUtil.GetServiceAccountIdentity(options)`, runs its disk access
 * inside `_authService.RunImpersonated` or `RunImpersonatedAsync`. Most methods first check for a
 * null or empty path without impersonating, then log and return false or null instead of throwing.
 * Files are read and written as JSON through `SafeJsonConverter`, and directories this class
 * creates get the Hidden attribute. No mutable state is shared between calls beyond the injected
 * services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.CheckInCheckOutService.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Shared.Authentication;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager
{
    /// <summary>
    /// Class FileSystemWrapper.
    /// Implements the <see cref="MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager.IFileSystemWrapper" />.
    /// </summary>
    /// <seealso cref="IFileSystemWrapper" />
    public class FileSystemWrapper : IFileSystemWrapper
    {
        /// <summary>
        /// Called on every operation to turn the per-call options into the identity passed to the
        /// impersonation helper.
        /// </summary>
        private readonly IWinIdentityUtil _winIdentityUtil;
        private readonly IAuthService _authService;
        private readonly ILogger<FileSystemWrapper> _logger;

        /// <summary>
        /// Any null dependency throws here, so the methods below use these fields without null
        /// checks.
        /// </summary>
        public FileSystemWrapper(IWinIdentityUtil winIdentityUtil, IAuthService authService, ILogger<FileSystemWrapper> logger)
        {
            _winIdentityUtil = winIdentityUtil ?? throw new ArgumentNullException(nameof(winIdentityUtil));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Creates the hidden directory if needed.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="options"></param>
        /// <returns><c>true</c> if Created or Already Exists, <c>false</c> otherwise.</returns>
        public bool CreateHiddenDirectoryIfNeeded(string directoryPath, CicoServiceOptions options)
        {
            // Rejected before impersonation, so no identity lookup happens for an empty path.
            if (string.IsNullOrEmpty(directoryPath))
            {
                _logger.LogError("Invalid directory path");
                return false;
            }

            // The lambda's bool becomes the method's result, and the identity argument is resolved
            // before the lambda runs.
            return _authService.RunImpersonated(() =>
            {
                if (Directory.Exists(directoryPath))
                {
                    var directoryInfo = new DirectoryInfo(directoryPath);
                    // An existing directory only gains the Hidden flag through a bitwise OR that
                    // keeps its other attributes, and this branch has no try, so an error setting
                    // attributes propagates to the caller.
                    if ((directoryInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        _logger.LogWarning("Updating hidden attribute for: " + directoryPath);
                        directoryInfo.Attributes |= FileAttributes.Hidden;
                    }
                    return true;
                }

                try
                {
                    _logger.LogDebug("Creating directory: " + directoryPath);
                    // `CreateDirectory` also creates missing parents, but only the last directory
                    // gets Hidden; for example, for a\b\c with a missing, a and b stay visible.
                    DirectoryInfo directory = Directory.CreateDirectory(directoryPath);
                    directory.Attributes |= FileAttributes.Hidden;
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Error creating directory " + directoryPath);
                    return false;
                }

                return true;
            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Deletes the file if exist in file system.
        /// </summary>
        /// <param name="fullFilePath">The full file path.</param>
        /// <param name="options"></param>
        /// <returns><c>true</c> if Deleted or not Exists, <c>false</c> otherwise.</returns>
        public bool DeleteFile(string fullFilePath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                _logger.LogError("Invalid file path");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                // A missing file counts as success, so deleting the same path twice returns true
                // both times.
                if (!File.Exists(fullFilePath))
                {
                    _logger.LogWarning("Trying to delete a non existing file: " + fullFilePath);
                    return true;
                }

                // Exceptions from `File.Delete` (in use, access denied) are not caught here and
                // reach the caller through `RunImpersonated`.
                File.Delete(fullFilePath);

                return true;

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }


        /// <summary>
        /// Deletes the folder if exist in file system and if it is empty.
        /// </summary>
        /// <param name="fullFolderPath">The full folder path.</param>
        /// <param name="options"></param>
        /// <returns><c>true</c> if Deleted or not Exists, <c>false</c> otherwise.</returns>
        public bool DeleteFolder(string fullFolderPath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(fullFolderPath))
            {
                _logger.LogError("Invalid file path");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                if (!Directory.Exists(fullFolderPath))
                {
                    _logger.LogWarning("Trying to delete a non existing folder: " + fullFolderPath);
                    return true;
                }

                // Any file or subdirectory makes this return false, logged only at information
                // level, and `Directory.Delete` is then called without recursion, so only empty
                // folders are removed.
                if (Directory.EnumerateFileSystemEntries(fullFolderPath).Any())
                {
                    _logger.LogInformation("Trying to delete a non empty folder: " + fullFolderPath);
                    return false;
                }

                Directory.Delete(fullFolderPath);

                return true;

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Directory exists check.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="options"></param>
        /// <returns><c>true</c> iff directory exists in the disk.</returns>
        public bool DirectoryExists(string directoryPath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                _logger.LogError("Invalid directory path");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                return Directory.Exists(directoryPath);

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// An empty path and a missing file both give false, so callers cannot tell them apart.
        /// </summary>
        public bool FileExists(string fullFilePath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                _logger.LogError("Invalid file path");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                return File.Exists(fullFilePath);

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Three outcomes: null for an empty path or an enumeration error, an empty list when the
        /// directory is missing, otherwise the matching file paths.
        /// </summary>
        public List<string> GetAllFilesUnderDirectory2Levels(string directoryPath, CicoServiceOptions options)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                _logger.LogError("Invalid directory path");
                return null;
            }

            return _authService.RunImpersonated(() =>
            {
                List<string> result = new List<string>();

                try
                {
                    _logger.LogDebug("Trying to find files under: " + directoryPath);
                    if (!Directory.Exists(directoryPath))
                    {
                        _logger.LogDebug("No lock info directory found");
                        return result;
                    }

                    // `AllDirectories` recurses to every depth, so dir\a\b\c\x.json is included
                    // along with dir\x.json.
                    IEnumerable<string> enumerableResult = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);
                    // The check is on the whole path's end, so "lock_status" is dropped but
                    // "lock_status.json" is kept.
                    enumerableResult = enumerableResult.Where(x => !x.EndsWith("_status"));
                    // `AddRange` forces the lazy enumeration inside the impersonated block and the
                    // try, so enumeration errors are caught here rather than later in the caller.
                    result.AddRange(enumerableResult);
                    _logger.LogDebug($"Found {result.Count} files under {directoryPath}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception");
                    return null;
                }

                return result;

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// No path check or try here: an empty or missing directory makes `EnumerateDirectories`
        /// throw to the caller, and `ToList` materializes every descendant directory while still
        /// impersonating.
        /// </summary>
        public List<string> GetAllChildDirectories(string parentDirPath, CicoServiceOptions options)
        {
            return _authService.RunImpersonated(() =>
            {
                return Directory.EnumerateDirectories(parentDirPath, "*", SearchOption.AllDirectories).ToList();
            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Reads the content of the file and deserializes it to the required type.
        /// </summary>
        /// <typeparam name="T">Required Type</typeparam>
        /// <param name="fullFilePath">The full file path.</param>
        /// <param name="options"></param>
        /// <returns>Content of the file deserialized to required type. Null if Unable to Read.</returns>
        public async Task<T> ReadFromFileAsync<T>(string fullFilePath, CicoServiceOptions options) where T : class
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                _logger.LogError("ReadFromFileAsync - Invalid file path");
                return null;
            }

            // The asynchronous variant is awaited, so the file read completes under the service
            // identity.
            return await _authService.RunImpersonatedAsync(async () =>
            {
                try
                {
                    _logger.LogDebug("ReadFromFileAsync - Reading from file " + fullFilePath);
                    var serializedValue = await File.ReadAllTextAsync(fullFilePath);
                    // The full file content goes to the debug log, which may be large for big
                    // files.
                    _logger.LogDebug($"{nameof(ReadFromFileAsync)} - Content from file {fullFilePath}: {serializedValue}");

                    // Deserialization errors fall into the catch below and yield null, like read
                    // errors.
                    return SafeJsonConverter.Deserialize<T>(serializedValue);
                }
                catch (Exception e)
                {
                    // A missing file or folder is logged as information rather than as an error,
                    // yet still returns null, so callers cannot tell a first access from an
                    // unreadable file.
                    if (e is DirectoryNotFoundException || e is FileNotFoundException)
                        _logger.LogInformation($"ReadFromFileAsync - Exception thrown, could be because of first time access");
                    else
                        _logger.LogError(e, $"ReadFromFileAsync - Exception");
                    return null;
                }

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }


        /// <summary>
        /// Writes the specified data to the file in JSON format.
        /// </summary>
        /// <param name="fullFilePath">The full file path.</param>
        /// <param name="data">The data.</param>
        /// <param name="options"></param>
        /// <returns><c>true</c> on success, <c>false</c> otherwise.</returns>
        public async Task<bool> WriteToFileAsync(string fullFilePath, object data, CicoServiceOptions options)
        {
            // Null data is rejected as well as an empty path, so nothing is ever serialized from
            // null.
            if (string.IsNullOrEmpty(fullFilePath) || (data == null))
            {
                _logger.LogError("WriteToFileAsync - Invalid argument");
                return false;
            }

            return await _authService.RunImpersonatedAsync(async () =>
            {
                try
                {
                    _logger.LogDebug($"{nameof(WriteToFileAsync)} - Trying to fill: {fullFilePath}, with: {data}");
                    // The parent folder is created on demand and made Hidden before writing, so a
                    // first write into a new lock folder succeeds.
                    var directoryName = Path.GetDirectoryName(fullFilePath);
                    if (!Directory.Exists(directoryName))
                    {
                        _logger.LogInformation("WriteToFileAsync - Creating Dir " + directoryName);
                        var directory = Directory.CreateDirectory(directoryName);
                        directory.Attributes |= FileAttributes.Hidden;
                    }

                    // `WriteAllTextAsync` replaces any existing content with compact JSON produced
                    // by `Formatting.None`.
                    await File.WriteAllTextAsync(fullFilePath, SafeJsonConverter.Serialize(data, Newtonsoft.Json.Formatting.None));
                    _logger.LogDebug("WriteToFileAsync - write complete");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WriteToFileAsync - Exception");
                    return false;
                }

                return true;
            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Determines whether [is file locked] [the specified file full path].
        /// </summary>
        /// <param name="fileFullpath">The file full path.</param>
        /// <param name="options"></param>
        /// <returns>
        ///   <c>true</c> if [is file locked] [the specified file full path]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsFileLocked(string fileFullpath, CicoServiceOptions options)
        {
            // An empty path reports "not locked" (false), unlike the failure cases below, which
            // report locked.
            if (string.IsNullOrEmpty(fileFullpath))
            {
                _logger.LogError("Null or Invalid arguments");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                try
                {
                    // Opening for write while sharing only read fails if another handle holds
                    // write access or denies sharing, and the handle is closed at once by the
                    // using block.
                    using (var fs = File.Open(fileFullpath, FileMode.Open, FileAccess.Write, FileShare.Read))
                    {
                        return false;
                    }
                }
                catch (IOException)
                {
                    // IOException thrown, file is Locked
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception");
                }

                // Both catch branches reach here; a missing file throws `FileNotFoundException`,
                // an `IOException`, so a nonexistent path is reported as locked too.
                return true;

            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

        /// <summary>
        /// Determines if the service account has read and write permission on the given folders.
        /// </summary>
        public bool ServiceAccountHasReadWritePermission(string parentFolderPath, CicoServiceOptions options)
        {
            // This logs before the null check, so an empty path is still logged on entry.
            _logger.LogDebug("ServiceAccountHasReadWritePermission Enter: Folder Path- " + parentFolderPath);
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                _logger.LogError("Folder path is null");
                return false;
            }

            return _authService.RunImpersonated(() =>
            {
                try
                {
                    // The probe creates a randomly named file with a one-byte buffer and
                    // `DeleteOnClose`, so disposing it removes the file; success shows the
                    // identity can create files in the folder.
                    using (File.Create(Path.Combine(parentFolderPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                    { }
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denial gets its own message, while other failures such as a missing
                    // folder also return false but are logged with the exception.
                    _logger.LogError("Service account does not have write read and write permission to the directory");
                    return false;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred");
                    return false;
                }
            }, _winIdentityUtil.GetServiceAccountIdentity(options));
        }

    }
}
