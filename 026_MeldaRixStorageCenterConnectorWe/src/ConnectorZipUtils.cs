/*
 * Extracts each file entry of a zip archive into a destination folder, rebuilding its folder path
 * from the folder part and file name after both pass through the Utils sanitizers, and overwriting
 * files already there.
 */
using System.Collections.Generic;
using System.IO;
using MeldaRix.Libraries.StorageCenter;
using Ionic.Zip;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public static class ConnectorZipUtils
    {
        /// <summary>
        /// Public entry point; it hands the work straight to the Ionic-based implementation.
        /// </summary>
        public static void UnzipToDirectory(string zipFilePath, string destinationPath)
        {
            UnzipToDirectoryIonic(zipFilePath, destinationPath);
        }

        private static void UnzipToDirectoryIonic(string zipFilePath, string destinationPath)
        {

            using (var zip = ZipFile.Read(zipFilePath))
            {
                foreach (ZipEntry entry in zip.EntriesSorted)
                {
                    // Directory entries are skipped, so an empty folder in the archive is not
                    // recreated.
                    if (!entry.IsDirectory)
                    {
                        // For "docs/a.txt" this gives "docs", and the Remove below leaves
                        // "/a.txt".
                        string directoryPathInsideZip = Path.GetDirectoryName(entry.FileName);

                        // If file is at root of zip, it will return "", so skip
                        if (!string.IsNullOrEmpty(directoryPathInsideZip))
                        {
                            // Match the zip structure but at the destination
                            entry.FileName = entry.FileName.Remove(0, directoryPathInsideZip.Length);
                        }

                        // The entry is renamed before Extract, so the sanitized name sets where
                        // the file lands under destinationPath.
                        entry.FileName = Path.Combine(Utils.SanitizeFolderPath(directoryPathInsideZip), Utils.SanitizeFilename(entry.FileName));

                        // Overwrite on extract to avoid exception
                        entry.Extract(destinationPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

            }
        }
    }
}
