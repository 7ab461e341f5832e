/*
 * Deletes a file only when it exists, so a missing path is not an error.
 */
using System.IO;

namespace MeldaRix.Libraries.SystemIOUtils
{
    public class FileUtils : IFileUtils
    {
        public void DeleteFileIfExists(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }
}
