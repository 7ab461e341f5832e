/*
 * Returns the name of the current user as a string.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IUserUtil
    {
        string GetCurrentUserName();
    }
}
