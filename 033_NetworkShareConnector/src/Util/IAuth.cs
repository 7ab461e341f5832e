using System.Security.Principal;

using System.Threading.Tasks;

namespace NetworkShareConnector.Util
{
    public interface IAuth
    {
        /// <summary>
        /// Maps the current Active Directory user to a MeldaRix user id.
        /// </summary>
        Task<string> GetMeldaRixUserIdForCurrentADUser();
    }
}
