using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using Brettle.Web.NeatUpload;
using MeldaRix.Api.Common;
using MeldaRix.Libraries.StorageCenter;

namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// This class deals with uploads from controllers
    /// </summary>
    public class UploadLogic
    {
        // Private Construct
        private UploadLogic() {}

        /// <summary>
        /// Returns a NameValueCollection of the key/value pairs included in the upload command
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static NameValueCollection GetKeys(HttpContext context)
        {
            // Reads the upload parameters through NeatUpload from the current request.
            return NeatUploadUtils.GetUploadParams(context);
        }

        /// <summary>
        /// Saves the file to storage.
        /// </summary>
        /// <param name="localFile">The path to the local file in the NU temp directory</param>
        /// <param name="basePath">Base path.</param>
        /// <param name="accountId">The account id.</param>
        /// <param name="mirrorBasePath">The mirror base path.</param>
        /// <param name="isEncrypted">if set to <c>true</c> [is encrypted].</param>
        /// <returns>String = object key of the paylod file</returns>
        public static string SaveFileToStorage(string localFile, string basePath, string accountId, string mirrorBasePath, bool isEncrypted)
        {
            // noop
            return null;
        }

        /// <summary>
        /// Deletes the directory from storage.
        /// </summary>
        /// <param name="basePath">The base path.</param>
        /// <param name="filePath">The file path.</param>
        public static void DeleteFileFromStorage(String basePath, String filePath)
        {
            // noop
        }

        /// <summary>
        /// Recursives the iterate special directory names.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <param name="files">The files.</param>
        /// <returns></returns>
        public static int RecursiveIteratePath(String localPath, Hashtable files)
        {
            //iterate directories
            var count = 0;
            foreach (String dir in Directory.GetDirectories(localPath))
            {
                // Subdirectory paths are normalized to end with exactly one separator before
                // recursing.
                count += RecursiveIteratePath(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, files);
            }

            //iterate files
            foreach (String file in Directory.GetFiles(localPath))
            {
                var shortFileName = Path.GetFileName(file);
                // The table maps the full path to a sanitized short name. Hashtable.Add throws on
                // a duplicate full path.
                shortFileName = Utils.SanitizeFilename(shortFileName);  // Need to strip unwanted characters
                files.Add(file, shortFileName);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Recursives the clear attributes.
        /// </summary>
        /// <param name="localPath">The local path.</param>
        /// <returns></returns>
        public static int RecursiveClearAttributes(String localPath)
        {
            var count = 0;
            //iterate directories
            foreach (var dir in Directory.GetDirectories(localPath))
            {
                var path = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Each directory counts once for itself plus everything inside it, so the total
                // matches files plus folders.
                count += RecursiveClearAttributes(path) + 1;   // Add 1 because we will also delete the folder after its files are purged
            }

            //iterate files
            var fileList = Directory.GetFiles(localPath);
            count += (fileList.Length);
            return count;
        }

        /// <summary>
        /// Assigns a random file name to the upload.
        /// </summary>
        /// <param name="upload">the object representing the upload request</param>
        public static void SetFileNameAndStreamProperties(ResumableUploadBase upload)
        {
            // Generate a random filename
            upload.NewFileName = "fi" + Guid.NewGuid().ToString().Substring(2);
        }
    }
}
