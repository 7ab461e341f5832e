/*
 * Two fixed heartbeat strings, one for online and one for a failed health check.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Constants
{
    public static class HeartbeatStatuses
    {
        public const string Online = "***ONLINE***";
        public const string Offline = "***OFFLINE - HEALTH CHECK FAILED***";
    }
}
