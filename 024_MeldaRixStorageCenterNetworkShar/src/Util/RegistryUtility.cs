/*
 * Reads string values under HKEY_LOCAL_MACHINE. It returns null for a missing key, a null value
 * name, or an I/O, security, disposal or access failure, and lets other exceptions propagate.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MeldaRix.Libraries.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public class RegistryUtility : IRegistryUtility
    {
        private readonly ILogger<RegistryUtility> _logger = new SzcLogger<RegistryUtility>();

        public string GetRegistryValue(string keyName, string subKeyPath = "Software\\Obrotro\\StorageCenter")
        {
            _logger.LogDebug("getRegistryValue - Enter");
            // OpenSubKey opens the key read-only and returns null when the path does not exist,
            // which the next check handles.
            var subKey = Registry.LocalMachine.OpenSubKey(subKeyPath);

            if (subKey == null || keyName == null)
            {
                _logger.LogDebug($"getRegistryValue Invalid Param subKey({subKey}) keyName({keyName})");
                return null;
            }
            try
            {
                _logger.LogDebug("getRegistryValue Reading value for " + keyName);
                // A value stored as a non-string type makes this cast throw InvalidCastException,
                // which the filter below rethrows. A missing value name yields null.
                var result = (string) subKey.GetValue(keyName);
                _logger.LogDebug("getRegistryValue Read value for " + keyName + " = " + result);
                // We are using it as a directory path, so we need to ensure that there is a trailing "\"
                if (string.IsNullOrEmpty(result) == false && keyName.ToLower().Equals("storagelocation") && !result.EndsWith("\\"))
                {
                    // The name match ignores case, so a StorageLocation of C:\Data becomes
                    // C:\Data\. An empty value, or one already ending in a backslash, is left as
                    // it is.
                    result += "\\";
                }
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "getRegistryValue failed");
                if (ex is IOException || ex is SecurityException || ex is ObjectDisposedException ||
                    ex is UnauthorizedAccessException)
                    return null;
                throw;
            }
        }
    }
}
