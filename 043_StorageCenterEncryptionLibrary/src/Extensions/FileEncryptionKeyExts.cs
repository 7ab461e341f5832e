using StorageCenter.EncryptionLibrary.Model;

namespace StorageCenter.EncryptionLibrary.Extensions
{
    public static class FileEncryptionKeyExts
    {
        /// <summary>
        /// True when there is no key at all: neither a plain-text nor an encrypted value.
        /// </summary>
        public static bool IsNullOrEmpty(this FileEncryptionKey key)
            => key == null || (string.IsNullOrEmpty(key.PlainTextValue) && string.IsNullOrEmpty(key.EncryptedValue));

        /// <summary>
        /// True when the plain-text key, the one that encrypts the data, is known.
        /// </summary>
        public static bool HasKey(this FileEncryptionKey key)
            => key != null && !string.IsNullOrEmpty(key.PlainTextValue);

        public static bool HasEncryptedValue(this FileEncryptionKey key)
            => key != null && !string.IsNullOrEmpty(key.EncryptedValue);
    }
}
