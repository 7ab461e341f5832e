namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    /// How a file is encrypted: the mode, its key and, for KMS modes, the master key id.
    /// </summary>
    public class FileEncryptionParams
    {
        public FileEncryptionMode Mode { get; set; }

        public FileEncryptionKey EncryptionKey { get; set; }

        public string KmsKeyId { get; set; }
    }
}
