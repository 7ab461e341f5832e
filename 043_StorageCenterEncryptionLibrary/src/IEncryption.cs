using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using StorageCenter.EncryptionLibrary.Model;

namespace StorageCenter.EncryptionLibrary
{
    /// <summary>
    ///     This delegate provides an async callback for obtaining a stream with a specified range of
    ///     bytes of content from a source file.
    /// </summary>
    /// <param name="byteRange">
    ///     The range of bytes from the primary file to obtain. If null, then the entire file should be
    ///     obtained.
    /// </param>
    /// <param name="ct">Used for cancelling asynchronous work.</param>
    /// <returns>A stream with the specified range of bytes from a source file.</returns>
    public delegate Task<Stream> RangeStreamFactory(ByteRange byteRange, CancellationToken ct = default);

    /// <summary>
    /// Central entry point for building encrypted object paths, deriving per-file keys and opening
    /// encrypting or decrypting streams over a base stream.
    /// </summary>
    public interface IEncryption
    {
        IEncryptionWrapper Wrapper { get; }

        IDictionary<string, string> BuildFileEncryptionContext(string fileId);

        long CalculateAESEncryptedLength(long unencryptedLength);
        byte[] ComputeAES256EncryptionKey(string encryptionKey);

        byte[] ComputeAESEncryptionKey(string encryptionKey);

        byte[] ComputeRC4EncryptionKey(string encryptionKey);

        byte[] ComputeS3EncryptionKey(string bucketName, string key);

        string DecryptDataUsingKms(string data, string masterKeyId, string fileId);

        /// <summary>
        /// Returns a path carrying the encryption parameters; DecryptEncryptionKeyIfNecessaryAsync
        /// expects its objectKey in this form.
        /// </summary>
        string FormatFilePath(string objectKey, FileEncryptionParams encryptionParams, CloudTrailAnnotations annotations = null);

        string FormatObjectKey(string objectKey, FileEncryptionParams encryptionParams);

        /// <summary>
        /// The mode selects which key format is produced, so the returned string is only meaningful
        /// with the same mode.
        /// </summary>
        string GenerateFileEncryptionKey(FileEncryptionMode mode);

        /// <summary>
        /// The masterKeyId, toolName and annotations parameters all default to null, so callers may
        /// omit them.
        /// </summary>
        FileEncryptionKey GenerateFileEncryptionKeyEx(FileEncryptionMode mode, string fileId, string masterKeyId = null,
            string toolName = null, CloudTrailAnnotations annotations = null);

        Task<FileEncryptionKey> GenerateFileEncryptionKeyExAsync(FileEncryptionMode mode, string fileId,
            string masterKeyId = null, string toolName = null, CloudTrailAnnotations annotations = null);

        Stream GetAesEncryptionStream(Stream baseStream, byte[] key,
            CryptoStreamMode mode = CryptoStreamMode.ReadAndWrite, bool disposeBaseStream = false);

        long GetEncryptedFileSize(long originalFileSize, FileEncryptionMode mode);

        string GetEncryptionExtensionFromObjectKey(string objectKey);

        /// <summary>
        /// Takes a path formatted by FormatFilePath; the async overload below has the same
        /// parameters and returns the same value type.
        /// </summary>
        string GetEncryptionKeyFromFilePath(string objectKey, string toolName = null, CloudTrailAnnotations annotations = null);

        Task<string> GetEncryptionKeyFromFilePathAsync(string objectKey, string toolName = null, CloudTrailAnnotations annotations = null);

        /// <summary>
        /// This determines whether an encryption key was supposed to have been derived by KMS, and if so, it
        /// calls KMS to derive the key. If the encryption mode portion of the file path indicates KMS derived
        /// encryption, but the object key given does not contain a KMS decryption blob, an exception is thrown.
        /// </summary>
        /// <returns>The encryption key usable by the the GetEncryptionObject methods.</returns>
        /// <param name="objectKey">The object key, as returned by <see cref="FormatFilePath(string,FileEncryptionParams,CloudTrailAnnotations)"/>.</param>
        /// <param name="encryptionKey">The encryption key, as returned by <see cref="GetEncryptionParamsFromFilePathAsync(string,string,bool,CloudTrailAnnotations)"/>.</param>
        /// <param name="buildAnnotations">A callback for obtaining a CloudTrailAnnotations instance that
        /// should be associated with the call to KMS to derive the encryption key, if non-null.</param>
        Task<string> DecryptEncryptionKeyIfNecessaryAsync(string objectKey, string encryptionKey, Func<CloudTrailAnnotations> buildAnnotations);

        /// <summary>
        /// The method is chosen from both the object key and the key string, so one alone may not
        /// be enough.
        /// </summary>
        EncryptionMethod GetEncryptionMethod(string objectKey, string encryptionKey);

        FileEncryptionMode GetEncryptionMode(bool useAesEncryption, string kmsKeyId = null, bool useSseKms = false);

        FileEncryptionMode GetEncryptionModeFromObjectKey(string objectKey);

        /// <summary>
        /// The shorter overloads only drop the mode, disposal and state-file parameters; each takes
        /// the same base stream, bucket, key and key string.
        /// </summary>
        Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey);

        Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey,
             CryptoStreamMode mode);

        Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey,
            CryptoStreamMode mode, bool disposeBaseStream);

        Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey,
            CryptoStreamMode mode, string stateFilePath, bool disposeBaseStream);

        Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey,
            string stateFilePath);

        /// <summary>
        ///     This gets an encrypted read stream with a specified range of bytes taken from the decrypted content of the primary
        ///     file. It obtains the base stream through the specified <see cref="RangeStreamFactory"/>.
        /// </summary>
        /// <param name="baseStreamFactory">
        ///     The factory used to obtain the base stream. Can return null if the base stream is
        ///     null.
        /// </param>
        /// <param name="bucketName">The name of the bucket containing the file.</param>
        /// <param name="objectKey">The object key (file path) of the file.</param>
        /// <param name="encryptionKey">The file decryption key.</param>
        /// <param name="byteRange">The range of bytes from the decrypted content to include.</param>
        /// <param name="ct">Used for cancelling any asynchronous calls.</param>
        /// <returns>A read stream with the specified range of bytes from the decrypted content of the primary file.</returns>
        Task<Stream> GetEncryptionObjectAsync(RangeStreamFactory baseStreamFactory, string bucketName,
            string objectKey, string encryptionKey, ByteRange byteRange, CancellationToken ct = default);

        FileEncryptionParams GetEncryptionParams(string encryptionKey, bool useAesEncryption,
            string kmsKeyId = null, bool useSseKms = false);

        /// <summary>
        /// When generateKeyIfEmpty is true, a path with no key may yield newly generated parameters
        /// instead of an empty key.
        /// </summary>
        FileEncryptionParams GetEncryptionParamsFromFilePath(string filePath, string toolName = null, bool generateKeyIfEmpty = false, CloudTrailAnnotations annotations = null);

        Task<FileEncryptionParams> GetEncryptionParamsFromFilePathAsync(string filePath, string toolName = null, bool generateKeyIfEmpty = false, CloudTrailAnnotations annotations = null);

        FileEncryptionParams GetEncryptionParamsWithNewKey(bool useAesEncryption, string fileId,
            string kmsKeyId = null, bool useSseKms = false, CloudTrailAnnotations annotations = null);

        /// <summary>
        /// The state file path and disposal flag are optional; by default the base stream is left
        /// open for the caller.
        /// </summary>
        Stream GetRC4EncryptionStream(Stream baseStream, byte[] key, string stateFilePath = null,
            bool disposeBaseStream = false);

        bool IsAesEncrypted(FileEncryptionMode mode);

        int NextSecureRandom(int maxValue);

        /// <summary>
        /// Redact and Remove are separate members, so a redacted path and a stripped path need not
        /// match.
        /// </summary>
        string RedactEncryptionKeyFromFilePath(string objectKey);

        string RemoveEncryptionKeyFromFilePath(string objectKey);

        string ByteArrayToHexString(byte[] key);

        byte[] HexStringToByteArray(string hex);
    }
}
