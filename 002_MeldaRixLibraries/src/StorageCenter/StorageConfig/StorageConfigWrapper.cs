namespace MeldaRix.Libraries.StorageCenter.StorageConfig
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
            return StorageConfig.GetSource();
        }
    }
}
