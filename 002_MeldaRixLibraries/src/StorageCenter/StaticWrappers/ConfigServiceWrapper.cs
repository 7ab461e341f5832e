using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.StaticWrappers
{
    public interface IConfigServiceWrapper
    {
        bool IsCSConfigured();
        StorageCenterConfig GetConfigfromCS(ConfigServiceHelpers.ConfigServerType configServerType, bool isNotSZC = false, string passphrase = null, bool promptForPassPhrase = false);
    }

    /// <summary>
    /// Instance access to the static ConfigServiceHelpers calls, so services can be tested with a fake.
    /// </summary>
    public class ConfigServiceWrapper : IConfigServiceWrapper
    {
        public bool IsCSConfigured()
        {
            return ConfigServiceHelpers.IsCSConfigured();
        }

        /// <summary>
        /// Reads the storage center config signed with the given passphrase. With promptForPassPhrase
        /// a 403 from the config service (passphrase changed on the primary) is thrown as
        /// "UpdatePassphrase" instead of returning null. The result is never taken from the cache.
        /// </summary>
        public StorageCenterConfig GetConfigfromCS(ConfigServiceHelpers.ConfigServerType configServerType, bool isNotSZC = false, string passphrase = null, bool promptForPassPhrase = false)
        {
            return ConfigServiceHelpers.GetConfigfromCS(configServerType, promptForPassPhrase, passphrase, false);
        }
    }
}
