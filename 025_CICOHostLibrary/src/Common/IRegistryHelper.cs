/*
 * Reads and writes named registry string values under a default subkey; a read may name a fallback
 * value.
 */
namespace CICOHostLibrary.Common
{
    public interface IRegistryHelper
    {
        string GetRegistryValue(string valueName, string? defaultValue = null, string subkey = @"Software\Obrotro\StorageCenter");
        void SetRegistryValue(string valueName, string value, string subkey = @"Software\Obrotro\StorageCenter");
    }
}
