/*
 * Exposes the static Auth lookup of the current AD user's MeldaRix user id through the IAuth
 * interface.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using System.Threading.Tasks;

namespace NetworkShareConnector.Util
{
    public class AuthWrapper : IAuth
    {
        public async Task<string> GetMeldaRixUserIdForCurrentADUser()
        {
            return await Auth.GetMeldaRixUserIdForCurrentADUser();
        }
    }
}
