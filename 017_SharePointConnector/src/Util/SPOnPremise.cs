/*
 * Static helpers for the on-premises connector. They read web.config settings and cache an
 * encryption key from the connector options. They convert strings to SecureString and decide
 * whether a URL is allowed, using the configured blacklist and whitelist. The blacklist and
 * whitelist are read again on every check, so changes to the options apply without a restart.
 */
using System;
using System.Security;
using System.Linq;
using System.Web.Configuration;
using System.Collections.Generic;
using MeldaRix.Libraries.Logging;

using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Libraries.Security;
using Microsoft.Extensions.Logging;

namespace SharePointConnector.Util
{
    public class SPOnPremise
    {
		public const string TestString = "SZConnectorTest";
		private static readonly ILogger<SPOnPremise> _logger = new SzcLogger<SPOnPremise>();
        protected SPOnPremise() { }        
        /// <summary>
        /// The root web configuration is opened again on every call. A missing key or any exception
        /// gives an empty string; exceptions are only logged.
        /// </summary>
        public static string ReadFromConfigFile(string key)
        {
            _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Enter");
            string s = string.Empty;
            
            try
            {
				var rootWebConfig = WebConfigurationManager.OpenWebConfiguration("~");

				if (rootWebConfig.AppSettings.Settings[key] != null)
				{
					s = rootWebConfig.AppSettings.Settings[key].Value;
				}
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
            }

            _logger.LogDebug("StorageCenter.OnPremise::ReadFromConfigFile Exit");
            return s;
        }

        public static string _encryptionKey { get; set; } = string.Empty;
        /// <summary>
        /// The key is the FromDPAPI result of the TempData4 option, kept in the static property
        /// after the first non-empty read. An empty result is not cached, so it is read again on
        /// the next call.
        /// </summary>
        public static string GetEncryptionKey() 
        {
            if (string.IsNullOrEmpty(_encryptionKey))
            {
				_encryptionKey = V6Config.Get<SharePointConnectorOptions>().TempData4.FromDPAPI();
            }
            return _encryptionKey;
        }

        /// <summary>
        /// Null or empty input gives an empty, writable SecureString.
        /// </summary>
        public static SecureString ToSecureString(string str)
        {
            SecureString value = new SecureString();

            if (!string.IsNullOrEmpty(str))
            {
                foreach (char c in str)
                {
                    value.AppendChar(c);
                }
            }

            return value;
        }
        
        /// <summary>
        /// A path is allowed only when it is non-empty, matches no blacklist entry and matches at
        /// least one whitelist entry. A match means "*" appears in the list, or the path starts
        /// with the entry, ignoring case. Both sides are unescaped and lose their trailing slash
        /// before comparing, so a whitelist entry ".../sites/a" admits ".../sites/a/docs". An empty
        /// whitelist rejects everything, and "*" in the blacklist rejects everything.
        /// </summary>
        public static bool CheckIfPathAllowed(string pathToCheck)
        {
            bool IsInList(List<string> list)
            {
                var pathUri = Uri.UnescapeDataString(new Uri(pathToCheck).AbsoluteUri).TrimEnd('/');
                return (list.Any(x => x == "*") || list.Select(str => Uri.UnescapeDataString(new Uri(str).AbsoluteUri).TrimEnd('/')).Any(x => pathUri.StartsWith(x, StringComparison.CurrentCultureIgnoreCase)));
            }
            var isPathAllowed = pathToCheck.HasValue() && !IsInList(ParseList(V6Config.Get<SharePointConnectorOptions>().BlackList)) &&
            IsInList(ParseList(V6Config.Get<SharePointConnectorOptions>().WhiteList));
            _logger.LogDebug($"BW Check IsPathAllowed: {isPathAllowed}, Path: {pathToCheck}");
            return isPathAllowed;
        }
        /// <summary>
        /// Splits on commas and drops empty pieces. Each piece goes through
        /// PurgeBlackListContentFromPath and is then trimmed. A null setting gives an empty list.
        /// </summary>
        internal static List<string> ParseList(string listItemsCSV)
            => listItemsCSV?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(SharePointUtility.PurgeBlackListContentFromPath)
                .Select(x => x.Trim()).ToList()
                ?? new List<string>();
    }
}
