/*
 * Declares looking up one configuration value by its name.
 */
namespace MeldaRix.Libraries.StorageCenter
{
    public interface IAppConfigHelper
    {
        string GetValueByName(string paramName);
    }
}
