/*
 * Contract for the outgoing CICO calls; each returns true only when the call succeeds, false
 * otherwise.
 */
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.ApiHelpers
{
    public interface IApiUtil
    {
        Task<bool> MakeHeartbeatRequestAsync(string host = "localhost");
        Task<bool> MakeCicoEndpointRefreshRequestAsync(string host = "localhost");

        Task<bool> MakeReleaseLockRequestAsync(CicoCache.CicoItem cicoItem);

        Task<bool> MakeCleanUpRequestAsync(CicoCache.CicoItem cicoItem);
    }
}
