/*
 * Abstracts the file-system calls used for lock-info storage: existence checks, hidden directory
 * creation, writing an object and reading it back as a type, listing files two levels down or
 * child directories, deletion, and lock and permission checks. Every method takes
 * CicoServiceOptions, so an implementation can depend on the configured settings.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.Common.Configuration;
using System.Collections.Generic;
using System.IO.Enumeration;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.PersistenceManager
{
    public interface IFileSystemWrapper
    {
        bool DirectoryExists(string directoryPath, CicoServiceOptions options);

        bool FileExists(string fullFilePath, CicoServiceOptions options);

        bool CreateHiddenDirectoryIfNeeded(string directoryPath, CicoServiceOptions options);

        Task<bool> WriteToFileAsync(string fullFilePath, object data, CicoServiceOptions options);

        /// <summary>
        /// The class constraint allows an implementation to return null when no object can be read.
        /// </summary>
        Task<T> ReadFromFileAsync<T>(string fullFilePath, CicoServiceOptions options) where T : class;

        List<string> GetAllFilesUnderDirectory2Levels(string directoryPath, CicoServiceOptions options);

        List<string> GetAllChildDirectories(string parentDirPath, CicoServiceOptions options);

        bool DeleteFile(string fullFilePath, CicoServiceOptions options);

        bool DeleteFolder(string fullFolderPath, CicoServiceOptions options);

        bool IsFileLocked(string fileFullpath, CicoServiceOptions options);

        bool ServiceAccountHasReadWritePermission(string directoryPath, CicoServiceOptions options);
    }
}
