/*
 * Declares a single check: whether the storage zone connector is enabled.
 */
namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    public interface IAccountsService
    {
        bool IsStorageZoneConnectorEnabled();
    }
}
