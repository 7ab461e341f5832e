/*
 * Declares one asynchronous lookup that returns the current AD user's MeldaRix user id as a
 * string.
 */
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Util
{
    public interface IAuth
    {
        Task<String> GetMeldaRixUserIdForCurrentADUser();
    }
}
