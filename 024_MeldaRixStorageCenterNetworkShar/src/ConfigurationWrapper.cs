/*
 * Builds a per-token temporary folder path under the shared temp directory.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;

public static class ConfigurationWrapper
{
    public static string GetTempDir(string downloadToken)
    {
        return Configuration.TempDir + downloadToken + "\\";
    }
}
