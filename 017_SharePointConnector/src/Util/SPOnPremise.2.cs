/*
 * Supplies shared helpers for the connector: reading web.config app settings, lazily loading and
 * caching an encryption key, turning strings into secure strings, and deciding whether a URL may
 * be accessed. The path check splits the configured black list and white list CSV strings into
 * entries with GetListFromCsv, then compares the path against each list. The key is cached in a
 * static property, so all callers share one value once it has been loaded.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RemoteStorage;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Common.AuthenticationProviders;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Errors;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.HttpPipeline;
using MeldaRix.StorageCenter.Web.Shared.Request;
using MeldaRix.StorageCenter.Web.Shared.Response;
using MeldaRix.StorageCenter.Web.Shared.Util;

using MeldaRix.Libraries;
using MeldaRix.Libraries.Encryption;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.V6Compatibility;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Web;

using MeldaRix.StorageCenter.Common.Attributes;

namespace SharePointConnector.Util
{
    public class SPOnPremise
    {
        /// <summary>
        /// Cached key shared across calls; GetEncryptionKey treats null or empty as not yet loaded.
        /// </summary>
        public static string _encryptionKey { get; set; } = String.Empty;

        private static readonly ILogger<SPOnPremise> _logger = new SzcLogger<SPOnPremise>();

        protected SPOnPremise() { }

        public const string TestString = "SZConnectorTest";

        /// <summary>
        /// Opens the configuration of the application root on every call; returns an empty string
        /// when the key is absent or when opening fails, with the failure only logged.
        /// </summary>
        public static string ReadFromConfigFile(string key)
        {
            {
                _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Enter");
                String retval = String.Empty;
                try
                {
                    var config = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                    if (config.AppSettings.Settings[key] != null)
                    {
                        retval = config.AppSettings.Settings[key].Value;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An error occurred");
                }
                _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Exit");
                return retval;
            }
        }

        public static string GetEncryptionKey()
        {
            // If the loaded value is itself null or empty, the load runs again on the next call.
            if (String.IsNullOrEmpty(_encryptionKey))
            {
                // The stored value is passed through FromDPAPI before caching, so callers receive
                // the converted value.
                string encryptedKey = V6Config.Get<SharePointConnectorOptions>().TempData4;
                _encryptionKey = encryptedKey.FromDPAPI();
            }
            return _encryptionKey;
        }

        internal static List<string> GetListFromCsv(string listItemsCSV)
        {
            // A null CSV yields an empty list; for example "x, y" becomes "x" and "y" after
            // purging and trimming.
            return listItemsCSV
                ?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(SharePointUtility.PurgeBlackListContentFromPath)
                .Select(x => x.Trim()).ToList() ?? new List<string>();
        }

        public static SecureString ToSecureString(string str)
        {
            SecureString secstrPass = new SecureString();

            // Null or empty input yields an empty SecureString rather than null.
            if (String.IsNullOrEmpty(str) == false)
            {
                foreach (char c in str)
                    secstrPass.AppendChar(c);
            }

            return secstrPass;
        }

        public static bool CheckIfPathAllowed(string pathToCheck)
        {
            bool IsInList(List<string> list)
            {
                string pathUri = Uri.UnescapeDataString(new Uri(pathToCheck).AbsoluteUri).TrimEnd('/');

                if (list.Any(x => x == "*"))
                {
                    return true;
                }

                return list.Select(str =>
                {
                    return Uri.UnescapeDataString(new Uri(str).AbsoluteUri).TrimEnd('/');
                }).Any(x => pathUri.StartsWith(x, StringComparison.CurrentCultureIgnoreCase));
            }

            // The black list wins over the white list, and an empty white list allows nothing.
            // Short-circuiting skips both list checks when HasValue fails.
            bool retVal = pathToCheck.HasValue() && !IsInList(GetListFromCsv(V6Config.Get<SharePointConnectorOptions>().BlackList)) && IsInList(GetListFromCsv(V6Config.Get<SharePointConnectorOptions>().WhiteList));

            _logger.LogDebug($"BW Check IsPathAllowed: {retVal}, Path: {pathToCheck}");

            return retVal;
        }
    }
}
