using MeldaRix.Libraries.StorageCenter.StorageConfig;

namespace MeldaRix.Libraries.StorageCenter.StaticWrappers
{
    public interface IStorageConfigWrapper
    {
        CloudStorageConfigSource GetSource();
    }

    /// <summary>
    /// Instance access to the static StorageConfig, so callers can be given a substitute.
    /// </summary>
    public class StorageConfigWrapper : IStorageConfigWrapper
    {
        public CloudStorageConfigSource GetSource()
        {
            return StorageConfig.StorageConfig.GetSource();
        }
    }
}
