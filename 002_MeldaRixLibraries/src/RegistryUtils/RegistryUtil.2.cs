/*
 * Reads and writes values under HKEY_LOCAL_MACHINE through the Microsoft.Win32 registry API and
 * logs failures through an injected logger. Each method opens its subkey in a using block, so the
 * handle is closed before the method returns. Reads give a default or nothing when the subkey is
 * missing, while SetValue and DeleteRegistryKey create the subkey if it is absent. In the
 * single-value methods, listed I/O and permission errors become a default or false result and
 * other exceptions are rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MeldaRix.Libraries.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace MeldaRix.Libraries.RegistryUtils
{
    public class RegistryUtil : IRegistryUtil
    {
        private readonly ILogger<RegistryUtil> _logger;

        public RegistryUtil() : this(new SzcLogger<RegistryUtil>()) { }

        public RegistryUtil(ILogger<RegistryUtil> logger)
        {
            // A null logger is rejected here, so the other methods can log without null checks.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool SubKeyExists(string subKeyName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                // True only when OpenSubKey returns a key; the handle is closed again at once.
                return key != null;
            }
        }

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

            using (var key = Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                if (key == null)
                {
                    _logger.LogDebug("Invalid Param subKey({SubKey}) keyName({ValueName})", subKeyName, keyName);
                    return defaultValue;
                }

                try
                {
                    // A stored value is turned into text with ToString, e.g. a DWORD 5 becomes
                    // "5"; a missing value yields defaultValue, and a null defaultValue yields
                    // null.
                    return key.GetValue(keyName, defaultValue)?.ToString();
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("RegistryUtil::GetValue[Key={ValueName}] failed: {Message}", keyName, ex.Message);

                    // I/O, security, disposed and access errors return defaultValue unless
                    // throwAllExceptions is set; any other exception always propagates.
                    if (throwAllExceptions
                        || !(ex is IOException || ex is SecurityException || ex is ObjectDisposedException || ex is UnauthorizedAccessException))
                        throw;
                }

                return defaultValue;
            }
        }

        /// <summary>
        /// As an iterator, nothing here runs until enumeration starts, so the null check and key
        /// lookup happen on the first MoveNext and the key stays open until enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetAllValues(string subKeyName)
        {
            if (subKeyName == null)
            {
                throw new ArgumentNullException(nameof(subKeyName));
            }

            using (var key = Registry.LocalMachine.OpenSubKey(subKeyName))
            {
                if (key == null)
                {
                    _logger.LogDebug("Invalid Param subKey({SubKey})", subKeyName);
                    yield break;
                }

                foreach (var name in key.GetValueNames())
                {
                    // Each value is cast to string, so only string-typed values enumerate without
                    // an InvalidCastException.
                    yield return new KeyValuePair<string, string>(name, (string)key.GetValue(name));
                }
            }
        }

        public bool SetValue(string subKeyName, string keyName, object value, bool throwAllExceptions = false)
        {
            try
            {
                // CreateSubKey opens the subkey for writing and creates it if missing, so writing
                // to a new path succeeds.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKeyName))
                {
                    key.SetValue(keyName, value);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryUtil::SetValue[Key={KeyName}, Value={Value}] failed: {Message}", keyName, value, ex.Message);

                // Unlike GetValue, ArgumentException is also absorbed, including the
                // ArgumentNullException from a null subKeyName or value; these return false unless
                // throwAllExceptions is true.
                if (!throwAllExceptions && (ex is IOException
                    || ex is SecurityException || ex is ObjectDisposedException || ex is UnauthorizedAccessException || ex is ArgumentException))
                {
                    return false;
                }

                throw;
            }
        }

        public bool DeleteRegistryKey(string subKeyName, string keyName)
        {
            try
            {
                // CreateSubKey is used rather than OpenSubKey, so deleting under a missing subkey
                // first creates that subkey and then finds no value.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKeyName))
                {
                    // With throwOnMissingValue false, a value that does not exist still counts as
                    // success and returns true.
                    key.DeleteValue(keyName, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryUtil::DeleteRegistryKey[Key={KeyName}] failed: {Message}", keyName, ex.Message);

                // There is no throwAllExceptions flag here: these types always return false,
                // including ArgumentNullException for a null subKeyName, while others such as
                // IOException are rethrown.
                if (ex is InvalidOperationException
                    || ex is SecurityException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    return false;
                }

                throw;
            }
        }
    }
}
