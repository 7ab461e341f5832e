/*
 * Reads on/off switches from the application's appSettings section. Each property looks up one key
 * and falls back to true when that key is absent.
 */
using System;
using System.Configuration;

namespace StorageCenter.Api.Proxy.Server
{
    public static class AppSettings
    {
        public static bool Get(string key, bool defaultValue)
        {
            var setting = ConfigurationManager.AppSettings[key];
            if (setting == null)
            {
                return defaultValue;
            }

            // Only "true" in any letter case, or exactly "1", counts as true. Any other present
            // value, such as "yes" or "0", gives false.
            return setting.ToLowerInvariant() == "true" || setting == "1";
        }

        public static bool UseLocalUploadCallbackUrl
        {
            get
            {
                return AppSettings.Get("UseLocalUploadCallbackUrl", true);
            }
        }

        public static bool AllowAllSfHeaders
        {
            get
            {
                return AppSettings.Get("AllowAllSfHeaders", true);
            }
        }
    }
}
