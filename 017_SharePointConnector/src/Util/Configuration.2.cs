using MeldaRix.StorageCenter.Common.Infrastructure;
using System;
using System.Configuration;
using System.IO;

namespace SharePointConnector.Util
{
    /// <summary>
    /// Thin readers over web.config appSettings, read on each property access. Flags are on only
    /// when the value is exactly "1", so "true", "yes" or "1 " leave them off.
    /// </summary>
    public class Configuration
    {

        /// <summary>
        /// Retrieves the value of a key from web.config's appSettings section. Returns the default value (or "" if not given) if not present.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string Get(string key, string defaultValue = "")
        {
            string value = ConfigurationManager.AppSettings[key];
            // A key that is present with an empty value returns "", not the default.
            return value ?? defaultValue;
        }

        /// <summary>
        /// Retrieves the value of a key from web.config's appSettings section. Returns the default value if not present.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int Get(string key, int defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // A present value must be an integer. "abc" throws FormatException and "3000000000"
            // throws OverflowException, on every read of the setting.
            return (value != null) ? Convert.ToInt32(value) : defaultValue;
        }

        public static bool ValidateRequests
        {
            get { return Get("ValidateRequests") == "1"; }
        }

        /// <summary>
        /// Enables some more verbose logging
        /// </summary>
        public static bool EnableExtendedLogging
        {
            get { return Get("enable-extended-logging") == "1"; }
        }

        /// <summary>
        /// Sets the log file
        /// </summary>
        public static string LogFile
        {
            // The default ends in "sharepoint-", so it is a path prefix inside the logs folder
            // rather than a complete file name.
            get { return Configuration.Get("logFile", Path.Combine(CommonAppFolders.LogsFolder, "sharepoint-")); }
        }

        /// <summary>
        /// This is used to disable the following functionality: 
        ///          1. Moving, Copying, and renaming is not allowed between different sharepoint document libraries or websites.  They must be within the root folder (you are viewing the same root folder)
        ///          2. SharePoint Add and Remove Metadata permission is not checked when Download and Podio permissions are checked.
        ///          3. (only in combination with disable-sharepoint-search) Folders Use the Web Service call to check if there are any items in the folder when determining if a folder has children
        ///          4. Handling renames of items and checkout status of SharePoint via WebHooks is not be possible.
        ///          5. There is no way to update assigned To.
        ///              
        /// This has not been tested in conjunction with disableDirectLink.  
        /// It is for large installations of SharePoint (e.g. 5000 items in one folder where we need lazy loading of web parts
        ///  // It's probably great to combine disable-direct-link and disable-sharepoint-search for large installations of SharePoint.
        /// 
        /// 
        /// </summary>
        public static bool DisableDirectLink
        {
            get { return Get("disable-direct-link") == "1"; }
        }

        /// <summary>
        /// If this is enabled and the customer has sharepoint search setup, then we use the search cache first.
        /// If we are missing anything, then we fall back to the standard webservice.
        /// This improves performance for medium to large installations of SharePoint, but will not be able to handle really large installations.
        /// </summary>
        public static bool EnableSharepointSearch
        {
            get { return Get("enable-sharepoint-search") == "1"; }
        }

        public static int AuthCookieExpirationHours
        {
            // A missing key gives 0.
            get { return Get("auth-cookie-expiration-hours", 0); }
        }
    }
}
