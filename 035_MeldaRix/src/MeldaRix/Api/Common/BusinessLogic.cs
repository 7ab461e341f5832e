using System.Configuration;
using System.IO;

namespace MeldaRix.Api.Common
{
    /// <summary>
    /// Where the sites keep the working files of one upload or download job.
    /// </summary>
    public static class BusinessLogic
    {
        /// <summary>
        /// The job's folder, named by its id, under appSettings "tempDir" (the system temp folder when unset); it ends
        /// in a separator. The caller creates it.
        /// </summary>
        public static string GetTempDir(string id)
        {
            string root = ConfigurationManager.AppSettings["tempDir"];
            if (string.IsNullOrEmpty(root))
            {
                root = Path.GetTempPath();
            }
            return Path.Combine(root, id) + Path.DirectorySeparatorChar;
        }
    }
}
