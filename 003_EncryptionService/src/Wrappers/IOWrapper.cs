/*
 * Thin pass-throughs to File and Directory so that file-system calls can be mocked in tests.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace EncryptionService.Wrappers
{
    [ExcludeFromCodeCoverage]
    public class IOWrapper : IIOWrapper
    {
        public bool IsFileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public DirectoryInfo CreateDirectory(string path)
        {
            return Directory.CreateDirectory(path);
        }

        public void DeleteDirectory(string filePath, bool recursive = false)
        {
            // A missing directory is skipped silently. A non-recursive delete of a non-empty
            // directory throws IOException.
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, recursive);
            }
        }
    }
}
