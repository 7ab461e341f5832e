namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    ///     This represents the encryption method for a file, based on the encryption key.
    /// </summary>
    public enum EncryptionMethod
    {
        /// <summary>
        ///     This is the legacy encryption method using RC4 for encryption.
        /// </summary>
        RC4 = 0,

        /// <summary>
        ///     This is an encryption method that uses 128-bit AES encryption in XTS mode.
        /// </summary>
        XtsAes128 = 1,

        /// <summary>
        ///     This is an encryption method that uses 256-bit AES encryption in XTS mode.
        /// </summary>
        XtsAes256 = 2
    }
}
