using System.IO;

using MeldaRix.StorageCenter.Common.Extensions;

namespace SharePointConnector.Uploaders
{
    public class Configuration : Util.Configuration
    {
        /// <summary>
        /// Quarantine path maps to the system temp path
        /// </summary>
        public static string TempDir
        {
            get
            {
                // The trailing separator lets callers append file names directly. The directory is
                // checked, and created if needed, on every read.
                string strTempDir = Path.GetTempPath().EnsureEndsWithDirectorySeparator();
                strTempDir.EnsureDirectoryExists();
                return strTempDir;
            }
        }

        /// <summary>
        /// Disable flash upload improvements
        /// </summary>
        public static bool DisableFlashUploadImprovements
        {
            // Only the exact value "1" enables this. A missing or any other value yields false.
            get { return (Get("disable-flash-upload-improvements", "") == "1"); }
        }
    }
}
