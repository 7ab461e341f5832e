/*
 * Translates between file encryption modes and the lowercase extensions that mark them in object
 * keys, in both directions. MapFileKeyToMode cuts an object key at its first "*" and passes the
 * extension of what remains to MapExtToMode, so "a/b.aenc*xyz" maps to ClientSideAes. Null, empty
 * or unknown extensions map to None, while GetEncryptionExt throws for a mode it has no case for.
 */
using StorageCenter.EncryptionLibrary.Model;
using System;
using System.IO;

namespace StorageCenter.EncryptionLibrary.Extensions
{
    /// <summary>
    /// Maps between a file's encryption mode and the extension its object key carries
    /// (".renc" RC4, ".aenc" AES, ".kenc" AES with a KMS data key).
    /// </summary>
    public static class FileEncryptionExts
    {
        public const string RC4Ext = ".renc";
        public const string AesExt = ".aenc";
        public const string KmsExt = ".kenc";
        /// <summary>
        /// These three server-side extensions map to the only modes IsServerSideEncryption returns
        /// true for.
        /// </summary>
        public const string ServerSideClientKeysExt = ".csenc";
        public const string ServerSideServerKeysExt = ".ssenc";
        public const string ServerSideKmsExt = ".ksenc";

        private const char EncryptionKeySeparator = '*';

        public static FileEncryptionMode MapExtToMode(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return FileEncryptionMode.None;
            }

            // Matching ignores case, so ".AENC" also gives ClientSideAes; the leading dot is
            // required, as the constants and Path.GetExtension both carry it.
            switch (ext.ToLowerInvariant())
            {
                case RC4Ext:
                    return FileEncryptionMode.ClientSideRC4;
                case AesExt:
                    return FileEncryptionMode.ClientSideAes;
                case KmsExt:
                    return FileEncryptionMode.ClientSideKms;
                case ServerSideClientKeysExt:
                    return FileEncryptionMode.ServerSideWithClientKeys;
                case ServerSideServerKeysExt:
                    return FileEncryptionMode.ServerSideWithServerKeys;
                case ServerSideKmsExt:
                    return FileEncryptionMode.ServerSideWithKMS;
                default:
                    return FileEncryptionMode.None;
            }
        }

        /// <summary>
        /// The mode of an object key from its extension; a key appended after "*" is ignored.
        /// </summary>
        public static FileEncryptionMode MapFileKeyToMode(this string fileKey)
        {
            if (string.IsNullOrEmpty(fileKey))
            {
                return FileEncryptionMode.None;
            }

            // Only the first "*" counts: "x.kenc*k1*k2" is cut to "x.kenc". Cutting before
            // GetExtension matters because a "." inside the appended key would otherwise be taken
            // as the extension.
            int separator = fileKey.IndexOf(EncryptionKeySeparator);
            if (separator > -1)
            {
                fileKey = fileKey.Substring(0, separator);
            }

            // Path.GetExtension gives an empty string when the name has no dot, and MapExtToMode
            // turns that into None.
            return MapExtToMode(Path.GetExtension(fileKey));
        }

        public static string GetEncryptionExt(this FileEncryptionMode mode)
        {
            switch (mode)
            {
                case FileEncryptionMode.None:
                    // Appending this leaves the key unchanged, and MapExtToMode maps such a key
                    // back to None, so the round trip holds.
                    return string.Empty;
                case FileEncryptionMode.ClientSideRC4:
                    return RC4Ext;
                case FileEncryptionMode.ClientSideAes:
                    return AesExt;
                case FileEncryptionMode.ClientSideKms:
                    return KmsExt;
                case FileEncryptionMode.ServerSideWithClientKeys:
                    return ServerSideClientKeysExt;
                case FileEncryptionMode.ServerSideWithServerKeys:
                    return ServerSideServerKeysExt;
                case FileEncryptionMode.ServerSideWithKMS:
                    return ServerSideKmsExt;
                default:
                    // Unlike MapExtToMode, which falls back to None, any mode not listed above
                    // throws here.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// True for the modes where the storage service encrypts the data, so the client reads
        /// and writes it as it is.
        /// </summary>
        public static bool IsServerSideEncryption(this FileEncryptionMode mode)
            => mode == FileEncryptionMode.ServerSideWithClientKeys
               || mode == FileEncryptionMode.ServerSideWithServerKeys
               || mode == FileEncryptionMode.ServerSideWithKMS;
    }
}
