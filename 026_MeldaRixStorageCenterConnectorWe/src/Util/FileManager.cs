/*
 * Deletes a directory tree depth-first: files first, then each subdirectory recursively, then the
 * directory itself.
 */
using System;
using System.IO;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util;

public class FileManager : IFileManager
{
    public void DeleteDirectory(string path)
    {
        String[] files = System.IO.Directory.GetFiles(path);
        String[] dirs = System.IO.Directory.GetDirectories(path);

        foreach (String file in files)
        {
            // Setting attributes to Normal first allows read-only files to be deleted.
            File.SetAttributes(file, FileAttributes.Normal);
            File.Delete(file);
        }

        foreach (String dir in dirs)
        {
            DeleteDirectory(dir);
        }

        // A non-recursive delete works here because the directory was emptied above.
        System.IO.Directory.Delete(path, false);
    }
}
