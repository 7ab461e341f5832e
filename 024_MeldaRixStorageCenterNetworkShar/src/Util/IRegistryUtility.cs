/*
 * Reads a named string value from the registry, defaulting to the product's subkey path.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IRegistryUtility
    {
        string GetRegistryValue(string keyName, string subKeyPath = "Software\\Obrotro\\StorageCenter");
    }
}
