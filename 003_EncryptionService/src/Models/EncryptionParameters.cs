namespace EncryptionService.Models
{
    /// <summary>
    /// Where one file is read, encrypted and swapped in, and how.
    /// </summary>
    public class EncryptionParameters
    {
        public string PersistantStorageDirectoryPath { get; set; }

        public string EncryptionDirectoryPath { get; set; }

        public string FileId { get; set; }

        public string Filename { get; set; }

        public string Filekey { get; set; }

        public string Bucket { get; set; }

        public string AccountId { get; set; }

        public string Subdomain { get; set; }

        public bool UseAES { get; set; }
    }
}
