namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    /// A file's encryption key as hex: the plain-text value, and for KMS keys also the value
    /// encrypted by the master key (the blob that is stored with the file).
    /// </summary>
    public class FileEncryptionKey
    {
        public FileEncryptionKey(string plainTextValue, string encryptedValue)
        {
            PlainTextValue = plainTextValue;
            EncryptedValue = encryptedValue;
        }

        public string PlainTextValue { get; }

        public string EncryptedValue { get; }
    }
}
