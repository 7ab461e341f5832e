/*
 * Exposes the local machine hive as the root IRegistryKey.
 */
namespace CICOHostLibrary.SystemWrapper
{
    public interface IRegistry
    {
        IRegistryKey LocalMachine { get; }
    }
}
