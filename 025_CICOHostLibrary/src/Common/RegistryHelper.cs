/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE through an IRegistry abstraction, using
 * one fixed subkey unless the caller passes another. After the argument check, a read falls back
 * to a default on any failure, while a write logs the failure and rethrows it.
 */
using CICOHostLibrary.SystemWrapper;
using log4net;
using System;
using System.Runtime.Versioning;
using static CICOHostLibrary.Common.Constants;

namespace CICOHostLibrary.Common
{
    /// <summary>
    /// Get or Set the registry values needed by SZC service/host
    /// </summary>
    public class RegistryHelper : IRegistryHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(RegistryHelper));
        private readonly IRegistry registry;
        private const string DefaultSubKey = @"Software\Obrotro\StorageCenter";

        public RegistryHelper(IRegistry _registry)
        {
            registry = _registry;
        }

        public string GetRegistryValue(string valueName, string? defaultValue = null, string subkey = DefaultSubKey)
        {
            log.Debug("Enter");
            if (String.IsNullOrEmpty(valueName))
            {
                throw new ArgumentException("Registry value name is null or empty");
            }
            string? registryValue = defaultValue;
            try
            {
                // The key is opened read-only. A value stored as anything other than a string
                // fails the cast and is caught below.
                using (IRegistryKey? key = registry.LocalMachine.OpenSubKey(subkey, false))
                {
                    registryValue = (string)key.GetValue(valueName, defaultValue);
                }
                
            }
            catch(Exception exp)
            {
                // Any failure in opening or reading ends here, and the caller gets defaultValue,
                // which is null when none was given.
                log.Warn($"Could not fetch registry value of {valueName}. Returning default value ({defaultValue}). Exception: {exp}");
            }
            log.Debug("Exit");
            return registryValue;
        }

        public void SetRegistryValue(string valueName, string value, string subkey = DefaultSubKey)
        {
            log.Debug("Enter");
            if (String.IsNullOrEmpty(valueName))
            {
                throw new ArgumentException("Registry value name is null or empty");
            }
            try
            {
                // The key is opened writable so SetValue can store the value. Unlike a read, an
                // error is rethrown after logging, so the caller learns the write did not happen.
                using (IRegistryKey key = registry.LocalMachine.OpenSubKey(subkey, true))
                {
                    key.SetValue(valueName, value);
                }
            }
            catch (Exception exp)
            {
                log.Error($"Could not set registry value of {valueName} with value ({value}). Exception: {exp}");
                throw;
            }
            
            log.Debug("Exit");
        }
        
    }
}
