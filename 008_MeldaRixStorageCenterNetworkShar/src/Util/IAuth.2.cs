/*
 * Looks up the user id that matches the current AD user.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.Util;

public interface IAuth
{
    Task<string> GetMeldaRixUserIdForCurrentADUser();
}
