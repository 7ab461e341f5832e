/*
 * Reads the static multi-tenant flag from Configuration on every call and returns it through the
 * IConfigurationWrapper interface.
 */
using MeldaRix.StorageCenter.Common.Configuration;


namespace MeldaRix.Libraries.StorageCenter
{
    public class ConfigurationWrapper : IConfigurationWrapper
    {
        public bool IsMultiTenant()
        {
            return Configuration.IsMultiTenant;
        }
    }
}
