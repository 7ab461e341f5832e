/*
 * Puts file system work behind an interface, mostly returning bools: hidden directory creation,
 * deletes, existence checks, files two levels down, and async typed reads and writes. It also
 * checks whether a file is in use and whether the service account can read and write a folder.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CICOHostLibrary.PersistenceManager
{
    public interface IFileSystemWrapper
    {
        bool CreateHiddenDirectoryIfNeeded(string directoryPath);
        bool DeleteFile(string fullFilePath);
        bool DeleteFolder(string fullFolderPath);
        bool DirectoryExists(string directoryPath);
        bool FileExists(string fullFilePath);
        List<string> GetAllFilesUnderDirectory2Levels(string directoryPath);
        Task<T> ReadFromFileAsync<T>(string fullFilePath);
        Task<bool> WriteToFileAsync<T>(string fullFilePath, T data);
        bool IsFileLocked(string fileFullpath);
        bool ServiceAccountHasReadWritePermission(string parentFolderPath);
    }
}
