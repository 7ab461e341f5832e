namespace EncryptionService.Models
{
    /// <summary>
    /// One stored file of the zone, as the API lists it for encryption.
    /// </summary>
    public class ZoneFileMetadata
    {
        public string ItemId { get; set; }

        public string AccountId { get; set; }

        public string FilePath { get; set; }

        public string PrimaryStorageBasePath { get; set; }
    }
}
