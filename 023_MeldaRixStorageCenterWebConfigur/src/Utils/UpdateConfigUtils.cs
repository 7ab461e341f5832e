#nullable disable
using System;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;

namespace MeldaRix.StorageCenter.Web.Configuration.Utils
{
    /// <summary>
    /// Keeps a secondary config server's copy of the zone configuration in step with the primary:
    /// before an API read, the whole configuration is copied from the primary once the cache
    /// period has passed.
    /// </summary>
    public static class UpdateConfigUtils
    {
        /// <summary>
        /// Starts at the minimum so the first read always copies.
        /// </summary>
        internal static DateTime lastUpdatedTime = DateTime.MinValue;

        internal static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

        private static readonly object _updateConfigLock = new object();

        /// <summary>
        /// True when the local configuration may be read: this server is the primary, is not
        /// configured yet (nothing to copy from), or holds a copy younger than the cache period, or
        /// the copy from the primary succeeded.
        /// </summary>
        public static bool UpdateConfig(IConfigurationService configurationService)
        {
            if (!ConfigServiceHelpers.IsCSConfigured() || IsPrimaryConfigServer())
            {
                return true;
            }

            lock (_updateConfigLock)
            {
                if (!CacheExpired())
                {
                    return true;
                }

                var config = ConfigServiceHelpers.GetAllConfigfromCS(ConfigServiceHelpers.ConfigServerType.PrimaryConfigServer, false, null, null, false);
                if (config == null || !configurationService.SetAllConfigInRegistry(config))
                {
                    return false;
                }

                lastUpdatedTime = DateTime.Now;
                return true;
            }
        }

        internal static bool CacheExpired()
        {
            return DateTime.Now > lastUpdatedTime.Add(CacheDuration);
        }

        public static bool IsPrimaryConfigServer()
        {
            return ConfigServiceHelpers.IsPrimaryConfigServer();
        }
    }
}
