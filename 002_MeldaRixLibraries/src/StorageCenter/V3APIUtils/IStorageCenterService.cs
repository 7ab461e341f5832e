using System.Threading.Tasks;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    public interface IStorageCenterService
    {
        /// <summary>
        /// Reads the storage center record from the v3 API, or null when the API does not return it.
        /// </summary>
        Task<Common.Models.StorageCenter> GetStorageCenterAsync(string storageCenterId);
    }
}
