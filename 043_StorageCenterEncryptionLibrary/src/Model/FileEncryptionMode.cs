namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    /// This enumerates the ways that file data can be encrypted.
    /// </summary>
    public enum FileEncryptionMode
    {
        /// <summary>
        /// Equivalent to not encrypting files.
        /// </summary>
        None = 0,

        /// <summary>
        /// This will cause the client to encrypt file data prior to being passed to the S3
        /// library, and the S3 library will not encrypt the data itself.
        /// </summary>
        ClientSideRC4 = 1,

        /// <summary>
        /// This will cause the client to encrypt file data prior to being passed to the S3
        /// library, and the S3 library will not encrypt the data itself.
        /// </summary>
        ClientSideAes = 2,

        /// <summary>
        /// This will cause the client to encrypt file data prior to being passed to the S3
        /// library, and the S3 library will not encrypt the data itself.
        /// </summary>
        ClientSideKms = 3,

        /// <summary>
        /// The storage service will encrypt the data using client-provided keys.
        /// </summary>
        ServerSideWithClientKeys = 4,

        /// <summary>
        /// The storage service will encrypt the data using service-provided keys.
        /// </summary>
        ServerSideWithServerKeys = 5,

        /// <summary>
        /// This will cause the client to request that the AWS KMS service encrypt the data.
        /// </summary>
        ServerSideWithKMS = 6,

        /// <summary>
        /// The name Encryption uses for <see cref="ServerSideWithKMS"/>.
        /// </summary>
        ServerSideKms = ServerSideWithKMS
    }
}
