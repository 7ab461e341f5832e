/*
 * Wraps a RegistryKey behind IRegistryKey so registry access can be substituted, forwarding value
 * reads and writes and wrapping each opened subkey in a new wrapper.
 */
using System;
using Microsoft.Win32;

namespace CICOHostLibrary.SystemWrapper
{
    public class RegistryKeyService : IRegistryKey, IDisposable
    {

        private RegistryKey _registryKeyInstance;
        public RegistryKey RegistryKeyInstance { get { return _registryKeyInstance; } }


        public RegistryKeyService(RegistryKey registryKey)
        {
            _registryKeyInstance = registryKey;
        }

        public IRegistryKey OpenSubKey(string name, bool writable = false)
        {
            var result = RegistryKeyInstance.OpenSubKey(name, writable);
            // A missing subkey gives null rather than a wrapper around null.
            return result == null ? null : new RegistryKeyService(result);
        }

        public object GetValue(string name, object defaultValue)
        {
            return RegistryKeyInstance.GetValue(name, defaultValue);
        }

        public void SetValue(string name, object value)
        {
            RegistryKeyInstance.SetValue(name, value);
        }

        /// <summary>
        /// Empty, so disposing the wrapper leaves the underlying key open.
        /// </summary>
        public void Dispose()
        { 
        }
    }
}
