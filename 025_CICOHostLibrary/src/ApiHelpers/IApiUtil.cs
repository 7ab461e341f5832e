/*
 * Declares outgoing requests that each answer with a bool: heartbeat and endpoint refresh to a
 * host defaulting to localhost, release and clean-up for a CicoItem, and timestamp signing of a
 * URI.
 */
using CICOHostLibrary.CicoCache;
using System;
using System.Threading.Tasks;

namespace CICOHostLibrary.ApiHelpers
{
    public interface IApiUtil
    {
        Task<bool> MakeHeartbeatRequestAsync(string host = "localhost");
        Task<bool> MakeCicoEndpointRefreshRequestAsync(string host = "localhost");
        Task<bool> MakeReleaseLockRequestAsync(CicoItem cicoItem);
        Task<bool> MakeCleanUpRequestAsync(CicoItem cicoItem);
        Uri AddTimestampAndSign(Uri requestUri);
    }
}
