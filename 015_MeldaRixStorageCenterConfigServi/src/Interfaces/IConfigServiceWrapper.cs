using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Interfaces
{
    /// <summary>
    /// Instance access to the static ConfigServiceHelpers calls, so services can be tested with a fake.
    /// </summary>
    public interface IConfigServiceWrapper
    {
        StorageCenterConfig GetConfigfromCS(ConfigServiceHelpers.ConfigServerType configServerType, bool isNotSZC = false, string passphrase = null, bool promptForPassPhrase = false);
    }
}
