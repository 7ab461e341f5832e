/*
 * Declares operations on values under a named subkey: existence check, read with a default, write,
 * delete, and listing as name-value pairs; reads and writes take a throwAllExceptions flag that is
 * false by default.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.Libraries.RegistryUtils
{
    public interface IRegistryUtil
    {
        bool SubKeyExists(string subKeyName);
        string GetValue(string subKeyName, string keyName, string defaultValue, bool throwAllExceptions = false);
        bool SetValue(string subKeyName, string keyName, object value, bool throwAllExceptions = false);
        bool DeleteRegistryKey(string subKeyName, string keyName);
        IEnumerable<KeyValuePair<string, string>> GetAllValues(string subKeyName);
    }
}
