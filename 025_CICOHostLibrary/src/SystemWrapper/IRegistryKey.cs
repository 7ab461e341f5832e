/*
 * A disposable registry key that opens subkeys, reads values with a default and writes values.
 */
using System;

namespace CICOHostLibrary.SystemWrapper
{
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubKey(string name, bool writable = false);
        object GetValue(string name, object defaultValue);
        void SetValue(string name, object value);
    }
}
