using System;

namespace StorageCenter.EncryptionLibrary.Model
{
    /// <summary>
    /// This enumerates the modes supported by the seekable CryptoStream.
    /// </summary>
    [Flags]
    public enum CryptoStreamMode
    {
        /// <summary>
        /// The base stream will be read, and the cipher stream data can be read.
        /// </summary>
        Read = 1,

        /// <summary>
        /// The cipher stream data will be written into the base stream.
        /// </summary>
        Write = 2,

        /// <summary>
        /// The base stream will be read and written, and the cipher
        /// stream data can be read and written.
        /// </summary>
        ReadAndWrite = Read | Write,
    }
}
