using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.Libraries.RegistryUtils
{
    /// <summary>
    /// This class is used to get registry values.
    /// </summary>
    public class RegistryUtil : IRegistryUtil
    {
        private readonly ILogger<RegistryUtil> _logger;

        /// <summary>
        /// The parameterless constructor routes logging through SzcLogger, so callers need not
        /// supply a logger.
        /// </summary>
        public RegistryUtil() : this(new SzcLogger<RegistryUtil>()) { }

        public RegistryUtil(ILogger<RegistryUtil> logger)
        {
            // In .NET 5 and above we could use ArgumentNullException.ThrowIfNull.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// This method returns if a given value exists in HKLM\SOFTWARE.
        /// </summary>
        /// <param name="subKeyName">Registry Subkey</param>
        /// <returns>True if subkey exist; If sub keys dont exist returns false.</returns>
        public bool SubKeyExists(string subKeyName)
        {
            // OpenSubKey opens the key read-only and returns null when the key is missing, and
            // that null is the "does not exist" answer.
            using var subkey = Registry.LocalMachine.OpenSubKey(subKeyName);
            return (subkey != null);
        }

        /// <summary>This method returns the registry value for a given key and a subkey.
        /// </summary>
        /// <param name="subKeyName">Registry Subkey</param>
        /// <param name="keyName">Registry key</param>
        /// <param name="defaultValue">Default value in case the key doesnt exists</param>
        /// <returns>If there's any success returns a value if failure returns defaultvalue.</returns>
        public string GetValue(string subKeyName, string keyName, string defaultValue, bool throwAllExceptions = false)
        {
            if (subKeyName == null)
            {
                throw new ArgumentNullException(nameof(subKeyName));
            }
            if (keyName == null)
            {
                throw new ArgumentNullException(nameof(keyName));
            }

            // The key is opened read-only. A missing subkey is logged at Debug and yields
            // defaultValue instead of throwing.
            using (var subkey = Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                if (subkey == null)
                {
                    _logger.LogDebug("Invalid Param subKey({SubKey}) keyName({ValueName})", subKeyName, keyName);
                    return defaultValue;
                }

                // The ?.ToString() turns non-string registry data, such as DWORD values, into
                // text.
                try
                {
                    //We should be able to fetch the value from the default registry
                    //If not log the exception to log file.
                    return (subkey.GetValue(keyName, defaultValue))?.ToString();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("RegistryUtil::GetValue[Key={ValueName}] failed: {Message}", keyName, ex.Message);

                    // Only I/O, security, disposed-key and access failures fall back to
                    // defaultValue. Anything else, or any failure when throwAllExceptions is set,
                    // is rethrown after logging.
                    if (throwAllExceptions || !(ex is System.IO.IOException
                                            || ex is System.Security.SecurityException
                                            || ex is ObjectDisposedException
                                            || ex is UnauthorizedAccessException))
                    {
                        throw;
                    }
                }
                return defaultValue;
            }
        }

        /// <summary> This method sets the registry value for a given key and a subkey.
        /// </summary>
        /// <param name="subKeyName">Registry Subkey</param>
        /// <param name="keyName">Registry key</param>
        /// <param name="value">Registry value</param>
        /// <returns>True in case of success, False in case of Errors.</returns>
        public bool SetValue(string subKeyName, string keyName, object value, bool throwAllExceptions = false)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when absent, so setting a
                // value under a new path creates that path.
                using var subkey = Registry.LocalMachine.CreateSubKey(subKeyName);
                subkey.SetValue(keyName, value);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryUtil::SetValue[Key={KeyName}] failed: {Message}", keyName, ex.Message);
                // ArgumentException and its subclasses also count as a soft failure here, unlike
                // in GetValue.
                if (!throwAllExceptions && (ex is System.IO.IOException
                                         || ex is System.Security.SecurityException
                                         || ex is ObjectDisposedException
                                         || ex is UnauthorizedAccessException
                                         || ex is ArgumentException))
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// This method deletes given registry key for the subkeys
        /// </summary>
        /// <param name="subKeyName">Registry subkey</param>
        /// <param name="keyName">Registry key</param>
        /// <returns>True in case of success, False otherwise. Doesnt throw exception in case of invalid registry.</returns>
        public bool DeleteRegistryKey(string subKeyName, string keyName)
        {
            try
            {
                // This opens the key for writing and creates the subkey when it is absent.
                using var subkey = Registry.LocalMachine.CreateSubKey(subKeyName);
                // Passing false suppresses the missing-value exception, so deleting an absent
                // value still returns true.
                subkey.DeleteValue(keyName, false);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryUtil::DeleteRegistryKey[Key={KeyName}] failed: {Message}", keyName, ex.Message);
                // This soft-failure set differs from SetValue. IOException and
                // ObjectDisposedException are rethrown here, and InvalidOperationException returns
                // false.
                if (ex is InvalidOperationException
                    || ex is System.Security.SecurityException
                    || ex is UnauthorizedAccessException
                    || ex is ArgumentException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// This is a lazy iterator. The null check and the registry read run only when enumeration
        /// starts, and the key stays open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAllValues(string subKeyName)
        {
            if (subKeyName == null)
            {
                throw new ArgumentNullException(nameof(subKeyName));
            }

            using (var subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                if (subkey == null)
                {
                    this._logger.LogDebug("Invalid Param subKey({SubKey})", subKeyName);
                    yield break;
                }

                string[] valueNames = subkey.GetValueNames();
                for (int index = 0; index < valueNames.Length; ++index)
                {
                    string valueName = valueNames[index];
                    // Every value under the subkey must hold string data; for any other kind, the
                    // cast throws InvalidCastException.
                    yield return new KeyValuePair<string, string>(valueName, (string)subkey.GetValue(valueName));
                }
            }
        }
    }
}
