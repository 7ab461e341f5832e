namespace MeldaRix.Libraries.ConfigService.Models
{
    /// <summary>
    /// The cloud storage providers under the names the zone's cloud uploader settings carry as text
    /// (CloudStorageUploaderConfig.StorageProvider); CLOUDFILES is the default when neither Azure nor S3 is set.
    /// </summary>
    public enum StorageProviderType
    {
        Azure,
        S3,
        CLOUDFILES
    }
}
