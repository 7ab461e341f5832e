using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Interfaces
{
    public class ConfigServiceWrapper : IConfigServiceWrapper
    {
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
