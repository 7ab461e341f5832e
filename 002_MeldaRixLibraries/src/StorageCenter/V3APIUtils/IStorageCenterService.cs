using System.Threading.Tasks;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    public interface IStorageCenterService
    {
        /// <summary>
        /// Reads the storage center record from the v3 API, or null when the API does not return it.
        /// </summary>
        Task<Common.Models.StorageCenter> GetStorageCenterAsync(string storageCenterId);

        /// <summary>
        /// Tells the v3 API that this storage center is alive, with its version and, when given, the insights.
        /// </summary>
        Task SendStorageCenterHeartbeatAsync(string storageCenterId, string version, System.Collections.Generic.Dictionary<string, object> insights);
    }
}
