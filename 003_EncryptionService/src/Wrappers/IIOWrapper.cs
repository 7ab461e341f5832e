/*
 * Puts the file-existence check and directory creation and deletion behind an interface.
 * DeleteDirectory is non-recursive unless told otherwise.
 */
using System.IO;

namespace EncryptionService.Wrappers
{
    public interface IIOWrapper
    {
        bool IsFileExists(string filePath);
        DirectoryInfo CreateDirectory(string path);
        void DeleteDirectory(string filePath, bool recursive = false);
    }
}
