/*
 * Deletes a directory tree depth first: files are deleted, subfolders are handled recursively, and
 * the emptied folder is removed last.
 */
using System.IO;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public class FileManager:IFileManager
    {        
        public void DeleteDirectory(string path)
        {
            var files = Directory.GetFiles(path);
            var dirs = Directory.GetDirectories(path);

            foreach (var file in files)
            {
                // Clearing the attributes lets files marked read-only be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(path, false);
        }               
    }
}
