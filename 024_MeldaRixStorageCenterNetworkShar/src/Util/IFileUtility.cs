/*
 * Declares the file system helpers used by the connector. They turn ids into paths and paths into
 * file system entries, produce encrypted item paths and copy entries. They also check filenames
 * and paths, guard against existing entries, give full names under impersonation and search
 * folders.
 */
using System.Collections.Generic;
using System.IO;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IFileUtility
    {
        string GetDecryptedFolderPathById(string id);

        FileSystemInfo Get(string path);

        Item GetEncryptedPath(string path);

        /// <summary>
        /// Since v1 requests dont carry id in the metadata cookies, this method provides a means to append the id to target metadata-cookies
        /// </summary>
        KnownRootsContainer SetCookiesForV1Call(string parentid, FileSystemInfo fsi, KnownRootsContainer knownRoots);

        string FormatForFileSystem(string input);

        bool IsFolder(string path);

        FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false);

        bool IsVariablePath(string path);

        /// <summary>
        /// These two report an existing path by throwing rather than by returning a bool.
        /// </summary>
        void ThrowExceptionOnDirectoryExists(string path);

        void ThrowExceptionOnFileExists(string path);

        bool IsValidFilename(string fileName);

        string GetDecryptedFileId(string encryptedParentId, string fileName);

        string GetFullNameWithImpersonation(FileSystemInfo info);

        List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true);
    }
}
