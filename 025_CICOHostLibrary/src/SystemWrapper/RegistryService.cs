/*
 * Exposes the local-machine registry root wrapped as an IRegistryKey, returning null when the root
 * key is null.
 */
using Microsoft.Win32;

namespace CICOHostLibrary.SystemWrapper
{
    public class RegistryService : IRegistry
    {
        public IRegistryKey LocalMachine => GetProxy(Registry.LocalMachine);

        private IRegistryKey GetProxy(RegistryKey key)
        {
            return key != null ? new RegistryKeyService(key) : null;
        }
    }
}
