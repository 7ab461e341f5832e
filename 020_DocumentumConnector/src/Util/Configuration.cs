/*
 * Reads typed settings from the application's appSettings section and falls back to a
 * caller-supplied default when a key is absent. The named properties are thin wrappers over the
 * two Get overloads.
 */
using System;
using System.Configuration;
using System.IO;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace DocumentumConnector.Util
{
    public class Configuration
    {
        public static string Get(string key, string defaultValue = "")
        {
            var stringValue = ConfigurationManager.AppSettings[key];
            return stringValue ?? defaultValue;
        }

        /// <summary>
        /// A present but non-numeric value makes Convert.ToInt32 throw instead of returning the
        /// default.
        /// </summary>
        public static int Get(string key, int defaultValue)
        {
            var stringValue = ConfigurationManager.AppSettings[key];
            return stringValue == null ? defaultValue : Convert.ToInt32(stringValue);
        }


        public static bool QueueSDKRestricted
        {
            // Only the exact text "1" turns the flag on, so "true" or "yes" reads as false.
            get { return Get("QueueSDKRestricted", "") == "1"; }
        }

        public static bool EnableExtendedLogging
        {
            get { return Get("enable-extended-logging", "") == "1"; }
        }

        public static string LogFile
        {
            get { return Get("logFile", Path.Combine(CommonAppFolders.LogsFolder, "documentum-")); }
        }

        public static int AuthCookieExpirationHours
        {
            get { return Get("auth-cookie-expiration-hours", 0); }
        }
    }
}
