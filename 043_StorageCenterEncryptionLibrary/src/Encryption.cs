/*
 * Turns storage object keys into file-encryption settings and wraps data streams so they are
 * encrypted or decrypted with RC4 or XTS-AES. Key material travels inside the object path: the
 * first '*' separates the stored key from the path, and for client-side KMS a second '*' separates
 * a provider id from the encrypted data key. FormatFilePath builds that form and
 * GetEncryptionParamsFromFilePath parses it back, asking a KMS provider to decrypt the data key.
 * Stream keys are never the stored key itself: they are derived from it with HMACs keyed by the
 * configured shared secret, or, when a path has no key or extension, from a hash of the bucket,
 * the object key and a configured secret. The range methods fetch only the ciphertext needed for a
 * plaintext byte range and position the decrypting stream at its start.
 */
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Extensions.Security;
using StorageCenter.EncryptionLibrary.AES;
using StorageCenter.EncryptionLibrary.Extensions;
using StorageCenter.EncryptionLibrary.KMS;
using StorageCenter.EncryptionLibrary.Model;
using StorageCenter.EncryptionLibrary.RC4;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CryptoStreamMode = StorageCenter.EncryptionLibrary.Model.CryptoStreamMode;

namespace StorageCenter.EncryptionLibrary
{
    /// <summary>
    /// Stateless apart from injected services and options, so a single instance serves any number
    /// of files.
    /// </summary>
    public class Encryption : IEncryption
    {
        /// <summary>
        /// File extensions that mark an object as RC4 or AES encrypted; GetEncryptionMethod and
        /// GetEncryptionObject test object keys against them.
        /// </summary>
        public const string RC4_Encryption_Ext = ".renc";
        public const string AES_Encryption_Ext = ".aenc";

        /// <summary>
        /// XTS data-unit size, 1,048,576 bytes, passed to every XTS stream; readers and writers
        /// must use the same value or sector tweaks will not line up.
        /// </summary>
        public const int SectorSize = 1024 * 1024;

        /// <summary>
        /// AES works on 16-byte blocks; range reads and RoundDownToAesBlock align offsets to this.
        /// </summary>
        public const int AESBlockSize = 16;

        /// <summary>
        /// Used only by NextSecureRandom; key generation creates its own generator.
        /// </summary>
        private RandomNumberGenerator Prng { get; } = new RNGCryptoServiceProvider();

        /// <summary>
        /// Splits the path from key material; parsing always uses the first occurrence, so a path
        /// must not itself contain this character.
        /// </summary>
        private const string Encryption_Key_Separator = "*";

        /// <summary>
        /// Exposed so callers share the same MD5 and XTS stream factory this class uses.
        /// </summary>
        public IEncryptionWrapper Wrapper { get; }

        private EncryptionOptions Options { get; }

        private IKmsProviderFactory KmsProviderFactory { get; }

        private ILogger<Encryption> Logger { get; }

        public Encryption(
            IOptions<EncryptionOptions> options,
            IKmsProviderFactory kmsProviderFactory,
            IEncryptionWrapper wrapper,
            ILogger<Encryption> logger)
        {
            // Options.Value is unwrapped once here, so a null Value fails at construction rather
            // than on first key derivation.
            this.Options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            this.KmsProviderFactory = kmsProviderFactory ?? throw new ArgumentNullException(nameof(kmsProviderFactory));
            this.Wrapper = wrapper ?? throw new ArgumentNullException(nameof(wrapper));
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Produces "path*key" for plain-key modes or "path*providerInfo*encryptedKeyHex" for
        /// client-side KMS. Only an object key that carries no encryption extension yet gets one
        /// appended; with an empty key the path comes back without any key part.
        /// </summary>
        public string FormatFilePath(string objectKey, FileEncryptionParams encryptionParams, CloudTrailAnnotations annotations = null)
        {
            // Strip off trailing encryption/replication extension
            if (objectKey.MapFileKeyToMode() == FileEncryptionMode.None)
            {
                // For example "docs/f.dat" with a non-empty key gains the extension for
                // encryptionParams.Mode before any key text is appended.
                objectKey = FormatObjectKey(objectKey, encryptionParams);
            }

            if (!encryptionParams.EncryptionKey.IsNullOrEmpty())
            {
                // In KMS mode only the KMS-encrypted copy of the data key is written into the
                // path; the plaintext key never leaves this method in that branch.
                if (encryptionParams.Mode == FileEncryptionMode.ClientSideKms)
                {
                    // Pass encrypted master key to the backend
                    if (encryptionParams.EncryptionKey.IsNullOrEmpty() || !encryptionParams.EncryptionKey.HasEncryptedValue())
                    {
                        throw new ArgumentException("Provided encryption parameters don't contain an encrypted version of the encryption key.", "encryptionParams");
                    }


                    // The key id is needed to pick the provider whose info is embedded; without it
                    // the path could not be decrypted later.
                    if (string.IsNullOrEmpty(encryptionParams.KmsKeyId))
                    {
                        throw new ArgumentException($"encryption mode is {FileEncryptionMode.ClientSideKms} but {nameof(FileEncryptionParams.KmsKeyId)} does not have a value");
                    }

                    // The provider info written here is what GetEncryptionParamsFromFilePath later
                    // hands to GetNewProviderFromProviderId, so the two must stay in agreement.
                    var kmsProvider = this.KmsProviderFactory.GetNewKmsProviderFromKeyId(encryptionParams.KmsKeyId, annotations);

                    // Append the KmsKeyId
                    objectKey = objectKey + Encryption_Key_Separator + kmsProvider.GetProviderInfo(encryptionParams.KmsKeyId) + Encryption_Key_Separator + encryptionParams.EncryptionKey.EncryptedValue;
                }
                else
                {
                    // Pass clear text encryption key to backend
                    objectKey = objectKey + Encryption_Key_Separator + encryptionParams.EncryptionKey.PlainTextValue;
                }
            }

            return objectKey;
        }

        /// <summary>
        /// Strips an existing encryption extension, then appends the extension of
        /// encryptionParams.Mode only if there is a key, so a keyless params object yields a path
        /// with no encryption extension.
        /// </summary>
        public string FormatObjectKey(string objectKey, FileEncryptionParams encryptionParams)
        {
            // Strip off trailing encryption/replication extension
            string ext = this.GetEncryptionExtensionFromObjectKey(objectKey);
            if (ext != null)
            {
                objectKey = objectKey.Replace(ext, "");
            }

            if (!encryptionParams.EncryptionKey.IsNullOrEmpty())
            {
                objectKey += encryptionParams.Mode.GetEncryptionExt();
            }

            return objectKey;
        }

        /// <summary>
        /// Returns null rather than an empty string when the path maps to no encryption mode, so
        /// callers can test for null; e.g. "a/f.renc*ABCD" yields the extension of "a/f.renc".
        /// </summary>
        public string GetEncryptionExtensionFromObjectKey(string objectKey)
        {
            var filePath = this.RemoveEncryptionKeyFromFilePath(objectKey);

            if (filePath.MapFileKeyToMode() == FileEncryptionMode.None)
            {
                // no extension to parse
                return null;
            }

            return Path.GetExtension(filePath);
        }

        /// <summary>
        /// Chooses the cipher from extension and key: an empty key is allowed only on a path
        /// without an RC4 or AES extension and then means RC4; a key requires one of the
        /// extensions. The ".kenc" match ignores case while the other two are case-sensitive.
        /// </summary>
        public EncryptionMethod GetEncryptionMethod(string objectKey, string encryptionKey)
        {
            EncryptionMethod method;

            if (string.IsNullOrEmpty(encryptionKey))
            {
                if (objectKey.EndsWith(RC4_Encryption_Ext) || objectKey.EndsWith(AES_Encryption_Ext))
                {
                    // A path that says it is encrypted but comes without a key cannot be
                    // decrypted, so this fails early instead of producing garbage.
                    throw new ArgumentException("The objectKey parameter is missing an encryption key!", objectKey);
                }
                else
                {
                    method = EncryptionMethod.RC4;
                }
            }
            else if (objectKey.EndsWith(RC4_Encryption_Ext))
            {
                method = EncryptionMethod.RC4;
            }
            else if (objectKey.EndsWith(AES_Encryption_Ext) || objectKey.EndsWith(".kenc", StringComparison.OrdinalIgnoreCase))
            {
                method = EncryptionMethod.XtsAes256;
            }
            else
            {
                throw new ArgumentException("The filePath parameter is missing an encryption extension!", objectKey);
            }

            return method;
        }

        /// <summary>
        /// Delegates to XtsCryptoStream so size estimates match what the XTS stream writes.
        /// </summary>
        public long CalculateAESEncryptedLength(long unencryptedLength)
        {
            return XtsCryptoStream.CalculateEncryptedLength(unencryptedLength);
        }

        /// <summary>
        /// Relies on the enum's numeric order: any mode declared after ClientSideRC4 is sized as
        /// AES output, while None and RC4 keep the original length because RC4 output is the same
        /// size as its input.
        /// </summary>
        public long GetEncryptedFileSize(long originalFileSize, FileEncryptionMode mode)
        {
            if (mode > FileEncryptionMode.ClientSideRC4)
            {
                return this.CalculateAESEncryptedLength(originalFileSize);
            }

            return originalFileSize;
        }

        /// <summary>
        /// Cuts everything from the first '*' onward; a path without the separator is returned
        /// unchanged.
        /// </summary>
        public string RemoveEncryptionKeyFromFilePath(string objectKey)
        {
            var result = objectKey;

            if (result.IndexOf(Encryption_Key_Separator) > -1)
            {
                result = result.Substring(0, result.IndexOf(Encryption_Key_Separator));
            }

            return result;
        }

        /// <summary>
        /// Keeps the path and replaces the key part with a fixed mask, e.g. "a/f.aenc*ABCD*EF"
        /// becomes "a/f.aenc*XXXXXXXX", so the result can go into logs; the mask length says
        /// nothing about the real key.
        /// </summary>
        public string RedactEncryptionKeyFromFilePath(string objectKey)
        {
            var result = objectKey;

            if (result.IndexOf(Encryption_Key_Separator) > -1)
            {
                result = result.Substring(0, result.IndexOf(Encryption_Key_Separator));
                result = $"{result}*XXXXXXXX";
            }

            return result;
        }

        /// <summary>
        /// Parses the path without generating a key, so a path lacking one gives an empty string
        /// rather than a new key; for KMS paths this makes a KMS decrypt call.
        /// </summary>
        public string GetEncryptionKeyFromFilePath(string objectKey, string toolName = null, CloudTrailAnnotations annotations = null)
        {
            var encryptionParams = this.GetEncryptionParamsFromFilePath(objectKey, toolName, false, annotations);

            if (!encryptionParams.EncryptionKey.HasKey())
            {
                return string.Empty;
            }
            
            return encryptionParams.EncryptionKey.PlainTextValue;
        }

        /// <summary>
        /// Async twin of GetEncryptionKeyFromFilePath, using the asynchronous KMS decrypt.
        /// </summary>
        public async Task<string> GetEncryptionKeyFromFilePathAsync(string objectKey, string toolName = null, CloudTrailAnnotations annotations = null)
        {
            var encryptionParams = await this.GetEncryptionParamsFromFilePathAsync(objectKey, toolName, false, annotations).ConfigureAwait(false);

            if (!encryptionParams.EncryptionKey.HasKey())
            {
                return string.Empty;
            }

            return encryptionParams.EncryptionKey.PlainTextValue;
        }

        /// <summary>
        /// The mode comes from the extension before the key is split off; the file id, used as KMS
        /// encryption context, comes from the file name without extension, reduced to the shared id
        /// when it is a multipart part name. The same fileId must be used here as when the data key
        /// was generated, or KMS decryption fails.
        /// </summary>
        public FileEncryptionParams GetEncryptionParamsFromFilePath(string filePath, string toolName = null, bool generateKeyIfEmpty = false, CloudTrailAnnotations annotations = null)
        {
            FileEncryptionMode encryptionMode = FileEncryptionExts.MapExtToMode(GetEncryptionExtensionFromObjectKey(filePath));

            string encryptionKey = null;
            int keyStart = filePath.IndexOf(Encryption_Key_Separator); // checks for the encryption key separator
            if (keyStart > -1)
            {
                // Split the key from the original object key
                encryptionKey = filePath.Substring(keyStart + Encryption_Key_Separator.Length);
                filePath = filePath.Substring(0, keyStart);
            }

            string fileId = Path.GetFileNameWithoutExtension(filePath);
            if (SplitFileName.IsMultiPartFilename(fileId))
            {
                fileId = SplitFileName.GetFileIdFromMultiPartFilename(fileId);
            }

            string kmsKeyId = null;
            string encryptedEncryptionKey = null;
            if (encryptionMode == FileEncryptionMode.ClientSideKms)
            {
                if (encryptionKey != null)
                {
                    // Parse KMS info
                    int keySeparatorPos = encryptionKey.IndexOf(Encryption_Key_Separator);

                    // Zero means the key text starts with '*' (empty provider id), and -1 means
                    // there is no second separator at all; both are rejected.
                    if (keySeparatorPos <= 0)
                    {
                        throw new ArgumentNullException("KMS provider ID cannot be empty when client-side KMS encryption is used.");
                    }

                    string kmsProviderId = encryptionKey.Substring(0, keySeparatorPos);
                    // The remainder is hex text of the KMS ciphertext; it is kept so the returned
                    // key still carries its encrypted form for later FormatFilePath calls.
                    encryptedEncryptionKey = encryptionKey.Substring(keySeparatorPos + 1);

                    var kmsProvider = this.KmsProviderFactory.GetNewProviderFromProviderId(kmsProviderId, annotations);

                    // The provider decrypts the ciphertext, reports the master key id through
                    // kmsKeyId, and the plaintext bytes are turned back into uppercase hex so the
                    // key has the same textual form as generated keys.
                    encryptionKey = ByteArrayToHexString(kmsProvider.Decrypt(HexStringToByteArray(encryptedEncryptionKey), out kmsKeyId, BuildFileEncryptionContext(fileId)));
                }
                else
                {
                    this.Logger.LogError("EncryptionKey: null in GetEncryptionParamsFromFilePath for path " + filePath);
                    throw new ArgumentNullException("EncryptionKey cannot be null when client-side KMS encryption is used.");
                }
            }

            var encryptionParams = new FileEncryptionParams
            {
                Mode = encryptionMode,
                EncryptionKey = new FileEncryptionKey(encryptionKey, encryptedEncryptionKey),
                KmsKeyId = kmsKeyId,
            };

            // A new key is created only on request and only when the path carried none.
            if (!encryptionParams.EncryptionKey.HasKey() && generateKeyIfEmpty)
            {
                encryptionParams.GenerateNewFileEncryptionKey(this, fileId, toolName);
            }

            return encryptionParams;
        }

        /// <summary>
        /// Same parsing as GetEncryptionParamsFromFilePath but with asynchronous KMS decryption;
        /// the master key id comes from the result object instead of an out parameter. Changes to
        /// the path format must be made in both methods.
        /// </summary>
        public async Task<FileEncryptionParams> GetEncryptionParamsFromFilePathAsync(string filePath, string toolName = null, bool generateKeyIfEmpty = false, CloudTrailAnnotations annotations = null)
        {
            FileEncryptionMode encryptionMode = FileEncryptionExts.MapExtToMode(GetEncryptionExtensionFromObjectKey(filePath));

            string encryptionKey = null;
            int keyStart = filePath.IndexOf(Encryption_Key_Separator); // checks for the encryption key separator
            if (keyStart > -1)
            {
                // Split the key from the original object key
                encryptionKey = filePath.Substring(keyStart + Encryption_Key_Separator.Length);
                filePath = filePath.Substring(0, keyStart);
            }

            string fileId = Path.GetFileNameWithoutExtension(filePath);
            if (SplitFileName.IsMultiPartFilename(fileId))
            {
                fileId = SplitFileName.GetFileIdFromMultiPartFilename(fileId);
            }

            string kmsKeyId = null;
            string encryptedEncryptionKey = null;
            if (encryptionMode == FileEncryptionMode.ClientSideKms)
            {
                if (encryptionKey != null)
                {
                    // Parse KMS info
                    int keySeparatorPos = encryptionKey.IndexOf(Encryption_Key_Separator);

                    if (keySeparatorPos <= 0)
                    {
                        throw new ArgumentNullException("KMS provider ID cannot be empty when client-side KMS encryption is used.");
                    }

                    string kmsProviderId = encryptionKey.Substring(0, keySeparatorPos);
                    encryptedEncryptionKey = encryptionKey.Substring(keySeparatorPos + 1);

                    var kmsProvider = this.KmsProviderFactory.GetNewProviderFromProviderId(kmsProviderId, annotations);

                    var result = await kmsProvider.DecryptAsync(HexStringToByteArray(encryptedEncryptionKey), BuildFileEncryptionContext(fileId)).ConfigureAwait(false);

                    encryptionKey = ByteArrayToHexString(result.DecryptedBytes);
                    kmsKeyId = result.MasterKeyId;
                }
                else
                {
                    this.Logger.LogError("EncryptionKey: null in GetEncryptionParamsFromFilePathAsync for path " + filePath);
                    throw new ArgumentNullException("EncryptionKey cannot be null when client-side KMS encryption is used.");
                }
            }

            var encryptionParams = new FileEncryptionParams
            {
                Mode = encryptionMode,
                EncryptionKey = new FileEncryptionKey(encryptionKey, encryptedEncryptionKey),
                KmsKeyId = kmsKeyId,
            };

            if (!encryptionParams.EncryptionKey.HasKey() && generateKeyIfEmpty)
            {
                await encryptionParams.GenerateNewFileEncryptionKeyAsync(this, fileId, toolName).ConfigureAwait(false);
            }

            return encryptionParams;
        }

        /// <summary>
        /// For client-side KMS the given key is the encrypted form, so it is joined back onto the
        /// object key and parsed as a full path to obtain the plaintext; other modes return the key
        /// untouched, and buildAnnotations is only invoked in the KMS case.
        /// </summary>
        public async Task<string> DecryptEncryptionKeyIfNecessaryAsync(string objectKey, string encryptionKey, Func<CloudTrailAnnotations> buildAnnotations)
        {
            // decrypt the encryption key if it's encrypted with a provider-based encryption scheme
            if (objectKey.MapFileKeyToMode() != FileEncryptionMode.ClientSideKms)
            {
                return encryptionKey;
            }

            var objectKeyWithEncryptionKey = objectKey + "*" + encryptionKey;
            return await this.GetEncryptionKeyFromFilePathAsync(objectKeyWithEncryptionKey, null, buildAnnotations()).ConfigureAwait(false);
        }

        /// <summary>
        /// A KMS key id overrides useAesEncryption: with an id the mode is ServerSideKms or
        /// ClientSideKms depending on useSseKms, otherwise ClientSideAes or ClientSideRC4; e.g.
        /// ("", useSseKms true) still gives an RC4 or AES mode.
        /// </summary>
        public FileEncryptionMode GetEncryptionMode(bool useAesEncryption, string kmsKeyId = null, bool useSseKms = false)
        {
            FileEncryptionMode encryptionMode;

            if (!string.IsNullOrEmpty(kmsKeyId))
            {
                encryptionMode = useSseKms ? FileEncryptionMode.ServerSideKms : FileEncryptionMode.ClientSideKms;
            }
            else
            {
                encryptionMode = useAesEncryption ? FileEncryptionMode.ClientSideAes : FileEncryptionMode.ClientSideRC4;
            }

            return encryptionMode;
        }

        public FileEncryptionMode GetEncryptionModeFromObjectKey(string objectKey)
        {
            return FileEncryptionExts.MapExtToMode(this.GetEncryptionExtensionFromObjectKey(objectKey));
        }

        /// <summary>
        /// Chooses the mode like GetEncryptionMode, then creates a fresh key for it; for
        /// client-side KMS that key comes from the provider's GenerateDataKey under the fileId
        /// context.
        /// </summary>
        public FileEncryptionParams GetEncryptionParamsWithNewKey(bool useAesEncryption, string fileId, string kmsKeyId = null, bool useSseKms = false, CloudTrailAnnotations annotations = null)
        {
            var encryptionMode = this.GetEncryptionMode(useAesEncryption, kmsKeyId, useSseKms);
            
            var encryptionParams = new FileEncryptionParams
            {
                Mode = encryptionMode,
                EncryptionKey = GenerateFileEncryptionKeyEx(encryptionMode, fileId, kmsKeyId, annotations: annotations),
                KmsKeyId = kmsKeyId,
            };

            return encryptionParams;
        }

        /// <summary>
        /// Wraps a caller-supplied plaintext key with no encrypted form, whatever mode is chosen.
        /// </summary>
        public FileEncryptionParams GetEncryptionParams(string encryptionKey, bool useAesEncryption, string kmsKeyId = null, bool useSseKms = false)
        {
            var encryptionMode = this.GetEncryptionMode(useAesEncryption, kmsKeyId, useSseKms);
            
            var encryptionParams = new FileEncryptionParams
            {
                Mode = encryptionMode,
                EncryptionKey = new FileEncryptionKey(encryptionKey, null),
                KmsKeyId = kmsKeyId,
            };

            return encryptionParams;
        }

        /// <summary>
        /// True for every mode other than None and ClientSideRC4, server-side modes included.
        /// </summary>
        public bool IsAesEncrypted(FileEncryptionMode mode)
        {
            return mode != FileEncryptionMode.None && mode != FileEncryptionMode.ClientSideRC4;
        }

        /// <summary>
        /// These overloads only fill defaults (ReadAndWrite, no state file, base stream not
        /// disposed) before reaching the full overload.
        /// </summary>
        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey)
        {
            return this.GetEncryptionObject(baseStream, bucketName, objectKey, encryptionKey, CryptoStreamMode.ReadAndWrite);
        }

        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey, string stateFilePath)
        {
            return this.GetEncryptionObject(baseStream, bucketName, objectKey, encryptionKey, CryptoStreamMode.ReadAndWrite, stateFilePath);
        }

        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey, CryptoStreamMode mode)
        {
            return this.GetEncryptionObject(baseStream, bucketName, objectKey, encryptionKey, mode, null);
        }

        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey, CryptoStreamMode mode, string stateFilePath)
        {
            return this.GetEncryptionObject(baseStream, bucketName, objectKey, encryptionKey, mode, stateFilePath, false);
        }

        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey, CryptoStreamMode mode, bool disposeBaseStream)
        {
            return this.GetEncryptionObject(baseStream, bucketName, objectKey, encryptionKey, mode, null, disposeBaseStream);
        }

        /// <summary>
        /// Picks the cipher and derives the stream key: no key on an unmarked path means RC4 with
        /// the bucket-derived key; an RC4 extension (case-insensitive) means RC4 with the HMAC-MD5
        /// key; any other recognised extension means XTS-AES with the HMAC-SHA512 key.
        /// </summary>
        public Stream GetEncryptionObject(Stream baseStream, string bucketName, string objectKey, string encryptionKey, CryptoStreamMode mode, string stateFilePath, bool disposeBaseStream)
        {
            byte[] key;
            EncryptionMethod method;

            if (string.IsNullOrEmpty(encryptionKey))
            {
                // An encryption extension without a key is an error rather than falling back to
                // the bucket-derived key.
                if (objectKey.MapFileKeyToMode() != FileEncryptionMode.None)
                {
                    throw new ArgumentException("The objectKey parameter is missing an encryption key!", objectKey);
                }
                else
                {
                    method = EncryptionMethod.RC4;
                    key = this.ComputeS3EncryptionKey(bucketName, objectKey);
                }
            }
            else if (objectKey.EndsWith(RC4_Encryption_Ext, StringComparison.OrdinalIgnoreCase))
            {
                method = EncryptionMethod.RC4;
                key = this.ComputeRC4EncryptionKey(encryptionKey);
            }
            else if (objectKey.MapFileKeyToMode() != FileEncryptionMode.None)
            {
                method = EncryptionMethod.XtsAes256;
                key = this.ComputeAESEncryptionKey(encryptionKey);
            }
            else
            {
                throw new ArgumentException("The objectKey parameter is missing an encryption extension!", objectKey);
            }
            // The key is masked in the message, and keys containing "heartbeat" are left out of
            // debug logging.
            if (Logger.IsEnabled(LogLevel.Debug) && !objectKey.Contains("heartbeat"))
            {
                var message = $"Encryption.cs: GetEncryptionObject bucketName={bucketName}, objectKey={objectKey}, encryptionKey=XXXXXXXX, stateFilePath={stateFilePath}, method={method}";
                Logger?.LogDebug(message);
            }

            return this.GetEncryptionStream(baseStream, key, method, mode, disposeBaseStream, stateFilePath);
        }

        /// <summary>
        /// Returns plaintext for byteRange only. Server-side modes get the raw stream from the
        /// factory, unwrapped; client-side modes fetch the matching ciphertext and are wrapped in a
        /// BoundedStream so no more than byteRange.Length bytes are read.
        /// </summary>
        public async Task<Stream> GetEncryptionObjectAsync(RangeStreamFactory baseStreamFactory, string bucketName, string objectKey, string encryptionKey, ByteRange byteRange, CancellationToken ct = default(CancellationToken))
        {
            var mode = objectKey.MapFileKeyToMode();

            if (mode.IsServerSideEncryption())
            {
                return await baseStreamFactory(byteRange, ct).ConfigureAwait(false);
            }

            EncryptionMethod method;
            byte[] key;
            switch (mode)
            {
                case FileEncryptionMode.ClientSideAes:
                // The key derivation is the same as ClientSideAes; KMS has already been resolved
                // to a plaintext key by the caller.
                case FileEncryptionMode.ClientSideKms:   // Only AES supports this mode so this is the same as ClientSideAes
                    method = EncryptionMethod.XtsAes256;
                    key = ComputeAESEncryptionKey(encryptionKey ?? throw new ArgumentException("encryption key is required for AES", "encryptionKey"));
                    break;
                case FileEncryptionMode.ClientSideRC4:
                    method = EncryptionMethod.RC4;
                    key = ComputeRC4EncryptionKey(encryptionKey ?? throw new ArgumentException("encryption key is required for RC4", "encryptionKey"));
                    break;
                case FileEncryptionMode.None:
                    method = EncryptionMethod.RC4;
                    // An unmarked object uses the key computed from bucket and object names, so no
                    // encryption key is needed here.
                    key = ComputeS3EncryptionKey(bucketName, objectKey);
                    break;
                default:
                    throw new ArgumentException($"unexpected encryption mode: {mode}", nameof(objectKey));
            }

            Stream stream;
            switch (method)
            {
                case EncryptionMethod.RC4:
                    stream = await this.CreateRC4RangeStream(baseStreamFactory, byteRange, key, ct).ConfigureAwait(false);
                    break;
                case EncryptionMethod.XtsAes256:
                    stream = await this.CreateAESRangeStream(baseStreamFactory, byteRange, key, ct).ConfigureAwait(false);
                    break;
                default:
                    throw new ArgumentException($"unexpected encryption method: {method}", nameof(objectKey));
            }

            return new BoundedStream(stream, byteRange.Length);
        }

        /// <summary>
        /// Works on AES block boundaries: the start is rounded down and the end rounded down and
        /// extended by one block. For Start 20 and End 50, encryptedMin is 16, encryptedMax is 48,
        /// and the fetched range starts at 16 with length 48, covering bytes 16 to 63.
        /// </summary>
        private async Task<Stream> CreateAESRangeStream(RangeStreamFactory baseStreamFactory, ByteRange plaintextRange, byte[] encryptionKey, CancellationToken ct)
        {
            // Underlying encrypted file is divided into sectors
            // we need to round down the minimum and round up the maximum as encrypted sector boundaries
            Stream baseStream = null;
            try
            {
                var plaintextMin = plaintextRange.Start;
                var encryptedMin = plaintextMin - (plaintextMin % AESBlockSize);

                var plaintextMax = plaintextRange.End;
                var encryptedMax = plaintextMax - (plaintextMax % AESBlockSize);

                // fix amount of data from underlying stream
                var encryptedRange = new ByteRange(encryptedMin, (encryptedMax - encryptedMin) + AESBlockSize);

                baseStream = await baseStreamFactory(encryptedRange, ct).ConfigureAwait(false);
                // FakeFileStream places the fetched bytes at their real offsets; the length passed
                // goes one sector plus one byte past the fetched range's end.
                var fakeStream = new FakeFileStream(encryptedRange.Start + encryptedRange.Length + SectorSize + 1, baseStream, encryptedRange);

                // Passing true lets the XTS stream dispose the fake stream and so the fetched base
                // stream when the caller disposes the result.
                var stream = this.Wrapper.CreateXtsCryptoStream(fakeStream, encryptionKey, Encryption.SectorSize, CryptoStreamMode.Read, true);

                // skip to the first range offset
                stream.Position = plaintextRange.Start;

                return stream;
            }
            catch
            {
                // On any failure the fetched stream is disposed here because no wrapper owns it
                // yet, then the exception propagates unchanged.
                baseStream?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// RC4 output has the same length and offsets as its input, so the exact byte range is
        /// fetched with no rounding.
        /// </summary>
        private async Task<Stream> CreateRC4RangeStream(RangeStreamFactory baseStreamFactory, ByteRange byteRange, byte[] encryptionKey, CancellationToken ct)
        {
            Stream baseStream = null;
            try
            {
                baseStream = await baseStreamFactory(byteRange, ct).ConfigureAwait(false);

                // fix amount of data from underlying stream
                var fakeStream = new FakeFileStream(byteRange.Start + byteRange.Length, baseStream, byteRange);

                var stream = new RC4Stream(fakeStream, encryptionKey, true);

                // skip to the first range offset
                stream.Position = byteRange.Start;

                return stream;
            }
            catch
            {
                baseStream?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Key sizes are in bits: None gets an empty key, RC4 128 bits (32 hex characters), every
        /// other mode 512 bits (128 hex characters).
        /// </summary>
        public string GenerateFileEncryptionKey(FileEncryptionMode mode)
        {
            switch (mode)
            {
                case FileEncryptionMode.None:
                    return string.Empty;
                case FileEncryptionMode.ClientSideRC4:
                    return GenerateFileEncryptionKey(128);
                default:
                    return GenerateFileEncryptionKey(512);
            }
        }

        /// <summary>
        /// For client-side KMS the provider creates the data key, with the file id as encryption
        /// context, and returns both plaintext and encrypted forms; other modes get a random hex
        /// key with no encrypted form.
        /// </summary>
        public FileEncryptionKey GenerateFileEncryptionKeyEx(FileEncryptionMode mode, string fileId, string masterKeyId = null, string toolName = null, CloudTrailAnnotations annotations = null)
        {
            FileEncryptionKey result;
            if (mode == FileEncryptionMode.ClientSideKms)
            {
                if (string.IsNullOrEmpty(masterKeyId))
                {
                    // Without a master key id no provider can be chosen, so this fails before any
                    // KMS call.
                    throw new ArgumentNullException(nameof(masterKeyId), "Master key ID is required for client-side KMS encryption.");
                }

                var kmsProvider = this.KmsProviderFactory.GetNewKmsProviderFromKeyId(masterKeyId, annotations);

                result = kmsProvider.GenerateDataKey(masterKeyId, BuildFileEncryptionContext(fileId), toolName);
            }
            else
            {
                result = new FileEncryptionKey(this.GenerateFileEncryptionKey(mode), null);
            }

            return result;
        }

        /// <summary>
        /// Async twin of GenerateFileEncryptionKeyEx; both must build the context from the same
        /// fileId that later path parsing derives.
        /// </summary>
        public async Task<FileEncryptionKey> GenerateFileEncryptionKeyExAsync(FileEncryptionMode mode, string fileId, string masterKeyId = null, string toolName = null, CloudTrailAnnotations annotations = null)
        {
            FileEncryptionKey result;
            if (mode == FileEncryptionMode.ClientSideKms)
            {
                if (string.IsNullOrEmpty(masterKeyId))
                {
                    throw new ArgumentNullException(nameof(masterKeyId), "Master key ID is required for client-side KMS encryption.");
                }

                var kmsProvider = this.KmsProviderFactory.GetNewKmsProviderFromKeyId(masterKeyId, annotations);

                result = await kmsProvider.GenerateDataKeyAsync(masterKeyId, BuildFileEncryptionContext(fileId), toolName).ConfigureAwait(false);
            }
            else
            {
                result = new FileEncryptionKey(this.GenerateFileEncryptionKey(mode), null);
            }

            return result;
        }

        /// <summary>
        /// RC4 is always opened ReadAndWrite here; the state file path is passed through to
        /// RC4Stream.
        /// </summary>
        public Stream GetRC4EncryptionStream(Stream baseStream, byte[] key, string stateFilePath = null, bool disposeBaseStream = false)
        {
            return this.GetEncryptionStream(baseStream, key, EncryptionMethod.RC4, CryptoStreamMode.ReadAndWrite, disposeBaseStream, stateFilePath);
        }

        public Stream GetAesEncryptionStream(Stream baseStream, byte[] key, CryptoStreamMode mode = CryptoStreamMode.ReadAndWrite, bool disposeBaseStream = false)
        {
            return this.GetEncryptionStream(baseStream, key, EncryptionMethod.XtsAes256, mode, disposeBaseStream);
        }

        /// <summary>
        /// Requires SecretS3EncryptionValue to contain at least three '|'-separated parts; fewer
        /// throws IndexOutOfRangeException. Bucket and key are lower-cased before hashing, so names
        /// differing only in case derive the same 16-byte MD5 key.
        /// </summary>
        public byte[] ComputeS3EncryptionKey(string bucketName, string key)
        {
            string[] secretKeyArray = Options.SecretS3EncryptionValue.Split(new char[] { '|' });

            MD5 md5 = this.Wrapper.CreateMD5Object();
            var encryptionKey = md5.ComputeHash(Encoding.UTF8.GetBytes(secretKeyArray[0] + bucketName.ToLower() + secretKeyArray[1] + key.ToLower() + secretKeyArray[2]));

            return encryptionKey;
        }

        /// <summary>
        /// Hex key text is decoded and fed to HMAC-MD5 keyed by the shared secret, giving a 16-byte
        /// RC4 key.
        /// </summary>
        public byte[] ComputeRC4EncryptionKey(string encryptionKey)
        {
            using (var hmac = new HMACMD5(this.GetSecretKey()))
            {
                return hmac.ComputeHash(HexStringToByteArray(encryptionKey));
            }
        }

        /// <summary>
        /// HMAC-SHA512 yields 64 bytes, the size of the two 256-bit keys that XTS-AES-256 needs.
        /// </summary>
        public byte[] ComputeAESEncryptionKey(string encryptionKey)
        {
            return this.ComputeAESEncryptionKey(HexStringToByteArray(encryptionKey));
        }

        private byte[] ComputeAESEncryptionKey(byte[] encryptionKey)
        {
            using (var hmac = new HMACSHA512(this.GetSecretKey()))
            {
                return hmac.ComputeHash(encryptionKey);
            }
        }

        /// <summary>
        /// HMAC-SHA256 over the decoded key yields 32 bytes.
        /// </summary>
        public byte[] ComputeAES256EncryptionKey(string encryptionKey)
        {
            using (var hmac = new HMACSHA256(this.GetSecretKey()))
            {
                return hmac.ComputeHash(HexStringToByteArray(encryptionKey));
            }
        }

        /// <summary>
        /// Decrypts hex ciphertext with the provider for masterKeyId, using the same FileId context
        /// as key generation, and returns the plaintext as uppercase hex.
        /// </summary>
        public string DecryptDataUsingKms(string data, string masterKeyId, string fileId)
        {
            var kmsProvider = this.KmsProviderFactory.GetNewKmsProviderFromKeyId(masterKeyId, null);

            byte[] bytes = kmsProvider.Decrypt(HexStringToByteArray(data), BuildFileEncryptionContext(fileId));

            return ByteArrayToHexString(bytes);
        }

        /// <summary>
        /// Draws maxValue random bytes, sums them and returns the sum modulo maxValue, giving a
        /// value from 0 to maxValue - 1; maxValue 0 makes the modulo throw DivideByZeroException
        /// and a negative value fails when allocating the buffer.
        /// </summary>
        public int NextSecureRandom(int maxValue)
        {
            byte[] buf = new byte[maxValue];
            int total = 0;
            Prng.GetBytes(buf);
            Array.ForEach(buf, (i) => { total += i; });
            return (total % maxValue);
        }

        /// <summary>
        /// Single point where a cipher becomes a stream; RC4 gets the state file path while XTS
        /// gets the sector size and mode.
        /// </summary>
        private Stream GetEncryptionStream(Stream baseStream, byte[] key, EncryptionMethod method, CryptoStreamMode mode, bool disposeBaseStream, string stateFilePath = null)
        {
            if (method == EncryptionMethod.RC4)
            {
                return new RC4Stream(baseStream, key, stateFilePath, disposeBaseStream);
            }
            else if (method == EncryptionMethod.XtsAes256)
            {
                return this.Wrapper.CreateXtsCryptoStream(baseStream, key, Encryption.SectorSize, mode, disposeBaseStream);
            }
            else
            {
                throw new ArgumentException("Invalid EncryptionMethod!", "method");
            }
        }

        /// <summary>
        /// keySize is in bits and divided by 8 for the byte count, so 128 gives 16 random bytes.
        /// </summary>
        private string GenerateFileEncryptionKey(int keySize)
        {
            using (var cryptoProvider = new RNGCryptoServiceProvider())
            {
                byte[] symmetricKey = new byte[keySize / 8];
                cryptoProvider.GetBytes(symmetricKey);
                return this.ByteArrayToHexString(symmetricKey);
            }
        }

        /// <summary>
        /// The shared secret is decoded from options on every call, so it must be even-length hex.
        /// </summary>
        private byte[] GetSecretKey()
        {
            return HexStringToByteArray(Options.SharedEncryptionSecretKey);
        }

        /// <summary>
        /// Uppercase, two characters per byte, e.g. {0x0A, 0xFF} gives "0AFF"; HexStringToByteArray
        /// reverses it.
        /// </summary>
        public string ByteArrayToHexString(byte[] key)
        {
            StringBuilder result = new StringBuilder(key.Length * 2);
            foreach (byte b in key)
            {
                result.AppendFormat("{0:X2}", b);
            }
            return result.ToString();
        }

        /// <summary>
        /// Reads two hex digits per byte. An odd-length string throws from Substring on its last
        /// digit, e.g. "ABC" fails at index 2, and a non-hex digit makes Convert.ToByte throw
        /// FormatException.
        /// </summary>
        public byte[] HexStringToByteArray(string hex)
        {
            int lengthInBytes = hex.Length;
            byte[] bytes = new byte[lengthInBytes / 2];

            for (int i = 0; i < lengthInBytes; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// The file id is reduced through GetFileIdFromMultiPartFilename, so a part name and its
        /// whole file get the same "FileId" context and one data key can serve every part.
        /// </summary>
        public IDictionary<string, string> BuildFileEncryptionContext(string fileId)
        {
            fileId = SplitFileName.GetFileIdFromMultiPartFilename(fileId);
            return new Dictionary<string, string>()
            {
                ["FileId"] = fileId,
            };
        }

        /// <summary>
        /// Aligns an offset to the start of its AES block, e.g. 37 becomes 32 and 48 stays 48.
        /// </summary>
        internal static long RoundDownToAesBlock(long offset)
        {
            return offset - offset % AESBlockSize;
        }
    }
}
