/*
 * Reads typed settings from the application's appSettings section, with a default used when a key
 * is absent.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace SharePointConnector.Util
{
    public class Configuration
    {
        /// <summary>
        /// A key present with an empty value returns the empty string, not the default.
        /// </summary>
        public static string Get(string key, string defaultValue = "")
        {
            var val =  ConfigurationManager.AppSettings[key];
            return val ?? defaultValue;
        }
        /// <summary>
        /// A present value is converted with Convert.ToInt32, so non-numeric text throws instead of
        /// falling back to the default.
        /// </summary>
        public static int Get(string key, int defaultValue)
        {
            var val = ConfigurationManager.AppSettings[key];
            return (val == null) ? defaultValue : Convert.ToInt32(val);
        }        
        /// <summary>
        /// Each flag below is true only for the exact text "1"; values such as "true" or "yes" read
        /// as false.
        /// </summary>
        public static bool ValidateRequests => (Get("ValidateRequests", "") == "1");
        public static bool EnableExtendedLogging => (Get("enable-extended-logging", "") == "1");
        /// <summary>
        /// The default is the logs folder plus the prefix "sharepoint-", with no extension.
        /// </summary>
        public static string LogFile => Get("logFile", Path.Combine(CommonAppFolders.LogsFolder, $"sharepoint-"));
        public static bool DisableDirectLink => (Get("disable-direct-link", "") == "1");
		public static bool EnableSharepointSearch => (Get("enable-sharepoint-search", "") == "1");
		public static int AuthCookieExpirationHours => (Get("auth-cookie-expiration-hours", 0));
	}
}
