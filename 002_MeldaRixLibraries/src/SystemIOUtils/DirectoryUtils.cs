/*
 * Creates a directory, including any missing parents, only when it does not already exist.
 */
using System.IO;

namespace MeldaRix.Libraries.SystemIOUtils
{
    public class DirectoryUtils : IDirectoryUtils
    {
        public void CreateDirectoryIfNotExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath) == false)
            {
                Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
