/*
 * Performs the file and directory operations the lock bookkeeping needs, each wrapped in a
 * service-account impersonation scope. Every public method first rejects an empty path, logging it
 * and returning false or null instead of throwing. Directories it creates are marked hidden.
 * Objects are persisted as compact JSON text through SafeJsonConverter. Most failures are logged
 * and turned into a false, null or default result; DeleteFile and DeleteFolder let exceptions from
 * the delete call itself reach the caller.
 */
using CICOHostLibrary.Common;
using CICOHostLibrary.SystemWrapper;using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Libraries.Common;

namespace CICOHostLibrary.PersistenceManager
{
    public class FileSystemWrapper : IFileSystemWrapper
    {
        private IWinIdentityUtil winIdentityUtil;
        private readonly IRegistry Registry;
        private readonly IRegistryHelper RegistryHelper;
        private readonly IEncryption Encryption ;
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(FileSystemWrapper));

        /// <summary>
        /// Each optional dependency falls back to a concrete implementation, so tests can inject
        /// substitutes. Only the configuration is required, because it feeds the default identity
        /// helper.
        /// </summary>
        public FileSystemWrapper(ISzcConfiguration szcConfiguration,
            IWinIdentityUtil _winIdentity = null, 
            IRegistry _registry=null,
            IRegistryHelper _registryHelper=null,
            IEncryption _encryption =null)
        {
            winIdentityUtil = _winIdentity ?? new WinIdentityUtil(szcConfiguration);
            Registry = _registry ?? new RegistryService();
            RegistryHelper = _registryHelper ?? new RegistryHelper(Registry);
            Encryption = _encryption ?? new Encryption();


        }
        /// <summary>
        /// Ensures the directory exists and carries the Hidden attribute. This also covers a
        /// directory someone else created without it. Returns false only for an empty path or a
        /// failed creation.
        /// </summary>
        public bool CreateHiddenDirectoryIfNeeded(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                log.Error("Invalid directory path");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                if (DirectoryExists(directoryPath))
                {
                    var dirInfo = new DirectoryInfo(directoryPath);
                    // Existing directories are fixed up rather than recreated, so the attribute is
                    // added without disturbing their contents.
                    if ((dirInfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        log.Warn("Updating hidden attribute for: " + directoryPath);
                        dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                    return true;
                }

                try
                {
                    log.Debug("Creating directory: " + directoryPath);
                    // CreateDirectory returns the DirectoryInfo, so the Hidden flag is OR-ed into
                    // the new folder's existing attributes in one step.
                    Directory.CreateDirectory(directoryPath).Attributes |= FileAttributes.Hidden;
                }
                catch (Exception ex)
                {

                    log.Error($"Error creating directory {directoryPath} - {ex}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A missing file counts as success, so callers can delete idempotently. Exceptions from
        /// File.Delete are not caught here.
        /// </summary>
        public bool DeleteFile(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                log.Error("Invalid file path");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                if (!File.Exists(fullFilePath))
                {
                    log.Warn("Trying to delete a non existing file: " + fullFilePath);
                    return true;
                }
                File.Delete(fullFilePath);
            }
            return true;
        }

        /// <summary>
        /// Deletes only an empty folder. A missing folder returns true, while a folder with any
        /// file or subfolder returns false and is left in place.
        /// </summary>
        public bool DeleteFolder(string fullFolderPath)
        {
            if (string.IsNullOrEmpty(fullFolderPath))
            {
                log.Error("Invalid file path");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                if (!Directory.Exists(fullFolderPath))
                {
                    log.Warn("Trying to delete a non existing folder: " + fullFolderPath);
                    return true;
                }
                // Any remaining entry blocks deletion. A shared lock-info folder therefore
                // survives while other instances still keep files in it.
                if (Directory.EnumerateFileSystemEntries(fullFolderPath).Any())
                {
                    log.Info("Trying to delete a non empty folder: " + fullFolderPath);
                    return false;
                }
                Directory.Delete(fullFolderPath);
            }
            return true;
        }

        public bool DirectoryExists(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                log.Error("Invalid directory path");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                return Directory.Exists(directoryPath);
            }
        }

        public bool FileExists(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                log.Error("Invalid file path");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                return File.Exists(fullFilePath);
            }
        }
        /// <summary>
        /// Despite the name, the search recurses through every subdirectory level. Returns an empty
        /// list when the directory is missing, and null on an empty path or any enumeration error,
        /// so callers can tell "nothing there" from "could not look".
        /// </summary>
        public List<string> GetAllFilesUnderDirectory2Levels(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                log.Error("Invalid directory path");
                return null;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                var lockInfoFiles = new List<string>();
                try
                {
                    log.Debug("Trying to find fles under: " + directoryPath);
                    if (!Directory.Exists(directoryPath))
                    {
                        log.Debug("No lock info directory found");
                        return lockInfoFiles;
                    }
                    // EnumerateFiles is lazy, so access errors surface during AddRange below and
                    // are still caught by this try block.
                    IEnumerable<string> files = Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories);
                    files = files.Where((x) =>
                    {
                        // The filter keeps lock-list files and drops their companion status files.
                        // For example, ".szclocks_hostA" is kept, while ".szclocks_hostA_status"
                        // is dropped by the suffix test on the full path. The prefix test is
                        // case-insensitive; the suffix test is not.
                        return !x.EndsWith("_status") &&
                             Path.GetFileName(x).StartsWith(".szclocks_", StringComparison.OrdinalIgnoreCase);
                    });
                    lockInfoFiles.AddRange(files);
                    log.Debug($"Found {lockInfoFiles.Count} files under {directoryPath}");
                }
                catch (Exception ex)
                {
                    log.Error($"Exception: {ex}");
                    return null;
                }
                return lockInfoFiles;
            }
        }
        /// <summary>
        /// Returns default(T) for an empty path or any read or deserialization failure. The body
        /// has no await, so the work finishes before the task is returned.
        /// </summary>
        public async Task<T> ReadFromFileAsync<T>(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                log.Error("ReadFromFileAsync - Invalid file path");
                return default(T);
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                try
                {
                    log.Debug("ReadFromFileAsync - Reading from file " + fullFilePath);
                    var lockInfo = SafeJsonConverter.Deserialize<T>(File.ReadAllText(fullFilePath));
                    log.Info("ReadFromFileAsync - Deserialized " + typeof(T).Name + " from " + fullFilePath);
                    return lockInfo;
                }
                catch (Exception ex)
                {
                    // A missing file or folder is expected before the first write, so it is logged
                    // at Info rather than as an error.
                    if (ex is DirectoryNotFoundException || ex is FileNotFoundException)
                    {
                        log.Info("ReadFromFileAsync - Exception thrown, could be because of first time access");
                    }
                    else
                    {
                        log.Error($"ReadFromFileAsync - Exception: {ex}");
                    }
                    return default(T);
                }
            }
        }
        /// <summary>
        /// Creates the parent folder as hidden when needed, then overwrites the whole file with
        /// compact JSON. Returns false on an empty path, null data or any exception.
        /// </summary>
        public async Task<bool> WriteToFileAsync<T>(string fullFilePath, T data)
        {
            if (string.IsNullOrEmpty(fullFilePath) || data == null)
            {
                log.Error("WriteToFileAsync - Invalid argument");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                try
                {
                    log.Debug("WriteToFileAsync - Trying to write: " + fullFilePath);
                    var lockInfoDir = Path.GetDirectoryName(fullFilePath);
                    if (!Directory.Exists(lockInfoDir))
                    {
                        log.Info("WriteToFileAsync - Creating Dir " + lockInfoDir);
                        Directory.CreateDirectory(lockInfoDir).Attributes |= FileAttributes.Hidden;
                    }
                    var jsonString = SafeJsonConverter.Serialize(data, Newtonsoft.Json.Formatting.None);
                    File.WriteAllText(fullFilePath, jsonString);
                    log.Debug("WriteToFileAsync - write complete");
                }
                catch (Exception ex)
                {
                    log.Error($"WriteToFileAsync - Exception: {ex}");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Probes for a lock by opening the file for writing while letting others read. Success
        /// means nobody holds a conflicting handle, so it returns false. Any IOException, including
        /// FileNotFoundException for a missing file, yields true, and so does any other exception
        /// after logging. An empty path returns false.
        /// </summary>
        public bool IsFileLocked(string fileFullpath)
        {
            if(string.IsNullOrEmpty(fileFullpath))
            {
                log.Error("Null or Invalid arguments");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                try
                {
                    // The handle is disposed immediately; only whether the open succeeded matters.
                    using (File.Open(fileFullpath, FileMode.Open, FileAccess.Write, FileShare.Read))
                        return false;
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    log.Error($"Exception {e}");
                }
                return true;
            }
        }     
        
        /// <summary>
        /// Tests write access under the service account by creating a randomly named file in the
        /// folder. Only an access-denied error gets the specific log message; any failure returns
        /// false.
        /// </summary>
        public bool ServiceAccountHasReadWritePermission(string parentFolderPath)
        {
            log.Debug( "Enter: Folder Path- " + parentFolderPath);
            if (string.IsNullOrEmpty(parentFolderPath))
            {
                log.Error("Folder path is null");
                return false;
            }
            using (winIdentityUtil.ImpersonateServiceAccount())
            {
                // A random name avoids colliding with existing files in the folder.
                string tempFilePath = Path.Combine(parentFolderPath, Path.GetRandomFileName());
                try
                {
                    // DeleteOnClose removes the probe file when the handle is disposed, so nothing
                    // is left behind on success.
                    using (File.Create(tempFilePath,1, FileOptions.DeleteOnClose)) { }
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    log.Error("Service account does not have write read and write permission to the directory");
                    return false;
                }
                catch (Exception ex)
                {
                  log.Error(ex);
                  return false;
                }
            }
            
        }
    }
}
