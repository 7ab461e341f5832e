/*
 * Declares a single query: whether the setup is multi-tenant.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    public interface IConfigurationWrapper
    {
        bool IsMultiTenant();
    }
}
