using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;

public class Configuration
{
    /// <summary>
    /// Location of temporary directory where the NetworkShareConnector should store temporary files
    /// </summary>
    public static string TempDir
    {
        get
        {
            // The returned path always ends with a directory separator, so callers can append a
            // name directly.
            string baseTemp = System.IO.Path.GetTempPath().EnsureEndsWithDirectorySeparator();
            baseTemp.EnsureDirectoryExists();
            return baseTemp;
        }
    }
}
