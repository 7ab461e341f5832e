/*
 * Talks to AWS Key Management Service for the library's IKmsProvider contract. The static regexes
 * classify key IDs and pull the region out of key ARNs, which is how the factory picks a region.
 * Each operation builds its own SDK client through CreateClient and disposes it afterwards, so
 * instances hold only settings. Every request gets a User-Agent and optional annotation headers
 * through a BeforeRequestEvent handler. Data keys and decrypt calls merge the shared default
 * encryption context with caller entries. KMS only decrypts a blob when it is given the same
 * context that was used to create it.
 */
using Amazon;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using StorageCenter.EncryptionLibrary.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;



namespace StorageCenter.EncryptionLibrary.KMS
{
    public class AwsKmsProvider : IKmsProvider
    {
        private readonly string _accessKey;
        private readonly string _secretKey;
        private readonly string _region;

        private readonly string _serviceUrl;

        private readonly KmsProviderConfig _config;

        /// <summary>
        /// Matches a bare key UUID, or a key ARN with or without the leading "arn:". Aliases are
        /// handled by the next pattern instead.
        /// </summary>
        private static readonly Regex _kmsKeyIdRegex = new Regex(@"^(?:(?:arn:)?aws:kms:(.*):\d+:key/)?[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches "alias/name" or an alias ARN. Such IDs are accepted but never yield a region.
        /// </summary>
        private static readonly Regex _kmsKeyAliasRegex = new Regex(@"^(?:(?:arn:)?aws:kms:(.*):\d+:)?alias/.*$",
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches only a full key ARN, and group 1 captures its region. For
        /// "arn:aws:kms:eu-west-1:123456789012:key/&lt;uuid&gt;" the group is "eu-west-1".
        /// </summary>
        private static readonly Regex _kmsKeyRegionRegex = new Regex(@"^(?:arn:)?aws:kms:(.*):\d+:key/[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}$",
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly string _providerId = "aws";
        private static readonly string _defaultToolName = "MeldaRix Storage Center";
        public static string ProviderId => _providerId;

        public static bool IsAwsKmsKeyId(string keyId)
            => _kmsKeyIdRegex.IsMatch(keyId) || _kmsKeyAliasRegex.IsMatch(keyId);
        public static string GetAwsKmsKeyRegion(string kmsKeyId)
        {
            // Bare UUIDs and aliases fall through to this default, so "alias/x" resolves to
            // us-east-1.
            string retVal = "us-east-1";

            Match m = _kmsKeyRegionRegex.Match(kmsKeyId);
            if (m.Success)
            {
                if (m.Groups.Count > 1)
                {
                    retVal = m.Groups[1].Value;
                }
            }

            return retVal;
        }

        public AwsKmsProvider(string accessKey, string secretKey, string region, KmsProviderConfig config, CloudTrailAnnotations annotations = null, string serviceUrl = null)
        {
            // An empty region is also rejected here, not only null.
            if (string.IsNullOrEmpty(region))
            {
                throw new ArgumentNullException("region", "Region cannot be null.");
            }

            _accessKey = accessKey;
            _secretKey = secretKey;
            _region = region;
            _serviceUrl = serviceUrl;


            // The default context dictionary is shared by reference, not copied. Annotations come
            // from the annotations argument, and config.Annotations is ignored. An empty or
            // missing tool name falls back to the class default.
            _config = new KmsProviderConfig
            {
                DefaultEncryptionContext = config != null && config.DefaultEncryptionContext != null ? config.DefaultEncryptionContext : null,
                Annotations = annotations,
                DefaultToolName = config != null && !string.IsNullOrEmpty(config.DefaultToolName) ? config.DefaultToolName : _defaultToolName
            };
        }

        private AmazonKeyManagementServiceClient CreateClient()
        {
            AmazonKeyManagementServiceConfig config = new AmazonKeyManagementServiceConfig();
            // A configured service URL takes precedence over the region endpoint, so with a URL
            // set the region only affects GetProviderInfo.
            if (!string.IsNullOrEmpty(_serviceUrl))
            {
                config.ServiceURL = _serviceUrl;
            }
            else
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(_region);
            }

            // Only when both keys are empty is the SDK left to resolve its own default
            // credentials. If just one key is set, both are still passed on explicitly.
            if (string.IsNullOrEmpty(_accessKey) && string.IsNullOrEmpty(_secretKey))
            {
                return new AmazonKeyManagementServiceClient(config);
            }
            else
            {
                return new AmazonKeyManagementServiceClient(_accessKey, _secretKey, config);
            }
        }

        public string GetProviderId() => _providerId;
        /// <summary>
        /// Produces "aws:&lt;region&gt;", using the ARN's region when there is one and the
        /// constructor region otherwise. KmsProviderFactory.GetNewProviderFromProviderId splits
        /// this back on ':' to rebuild a provider.
        /// </summary>
        public string GetProviderInfo(string keyId) => $"{_providerId}:" + (_kmsKeyRegionRegex.IsMatch(keyId) ? GetAwsKmsKeyRegion(keyId) : _region);

        public async Task<bool> ValidateKeyAsync(string keyId)
        {
            bool retVal = false;

            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                try
                {
                    // A key counts as valid only if DescribeKey succeeds and reports it Enabled.
                    // Service errors such as a missing key or access denied give false, while
                    // other exceptions propagate.
                    DescribeKeyResponse response = await client.DescribeKeyAsync(keyId).ConfigureAwait(false);
                    retVal = response.KeyMetadata.Enabled;
                }
                catch (AmazonServiceException)
                {
                    retVal = false;
                }

            }

            return retVal;
        }
        public bool ValidateKey(string keyId)
        {
            bool retVal = false;

            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                try
                {
                    // Synchronous twin of ValidateKeyAsync with the same result rules.
                    DescribeKeyResponse response = client.DescribeKey(keyId);
                    retVal = response.KeyMetadata.Enabled;
                }
                catch (AmazonServiceException)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public async Task<FileEncryptionKey> GenerateDataKeyAsync(string masterKeyId, IDictionary<string, string> encryptionContext = null, string toolName = null)
        {
            FileEncryptionKey retVal = null;
            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                // The handler is attached to this one short-lived client, so the tool name applies
                // only to this request.
                client.BeforeRequestEvent += GetClientBeforeRequestEventHandler(toolName);

                // AES_256 yields a 32-byte plaintext key, which becomes 64 hex characters. The
                // same encryption context must be supplied later to Decrypt.
                GenerateDataKeyRequest request = new GenerateDataKeyRequest
                {
                    KeyId = masterKeyId,
                    KeySpec = DataKeySpec.AES_256,
                    EncryptionContext = BuildEncryptionContext(encryptionContext)
                };

                GenerateDataKeyResponse response = await client.GenerateDataKeyAsync(request).ConfigureAwait(false);
                try
                {
                    // BitConverter gives "0A-1B-…", and removing the dashes leaves continuous
                    // uppercase hex for both the plaintext key and the encrypted blob.
                    retVal = new FileEncryptionKey(
                        BitConverter.ToString(response.Plaintext.ToArray()).Replace("-", "").ToUpper(),
                        BitConverter.ToString(response.CiphertextBlob.ToArray()).Replace("-", "").ToUpper()
                    );
                }
                finally
                {
                    // The plaintext and ciphertext streams are disposed in finally so they are
                    // released even if building the key throws.
                    response.Plaintext.Dispose();
                    response.CiphertextBlob.Dispose();
                }
            }

            return retVal;
        }
        public FileEncryptionKey GenerateDataKey(string masterKeyId, IDictionary<string, string> encryptionContext = null, string toolName = null)
        {
            FileEncryptionKey retVal = null;

            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                client.BeforeRequestEvent += GetClientBeforeRequestEventHandler(toolName);

                GenerateDataKeyRequest request = new GenerateDataKeyRequest
                {
                    KeyId = masterKeyId,
                    KeySpec = DataKeySpec.AES_256,
                    EncryptionContext = BuildEncryptionContext(encryptionContext)
                };

                GenerateDataKeyResponse response = client.GenerateDataKey(request);
                try
                {
                    // Same conversion as the async path, so both paths store keys in an identical
                    // hex format.
                    retVal = new FileEncryptionKey(
                        BitConverter.ToString(response.Plaintext.ToArray()).Replace("-", "").ToUpper(),
                        BitConverter.ToString(response.CiphertextBlob.ToArray()).Replace("-", "").ToUpper()
                    );
                }
                finally
                {
                    response.Plaintext.Dispose();
                    response.CiphertextBlob.Dispose();
                }
            }

            return retVal;
        }

        public byte[] Encrypt(byte[] data, string keyId, IDictionary<string, string> encryptionContext = null, string toolName = null)
        {
            throw new NotSupportedException();
        }
        public async Task<DecryptResult> DecryptAsync(byte[] data, IDictionary<string, string> encryptionContext = null, string toolName = null)
        {
            DecryptResult retVal = new DecryptResult();

            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                client.BeforeRequestEvent += GetClientBeforeRequestEventHandler(toolName);

                // KMS finds the master key from the blob itself, so no key ID is passed. The
                // returned KeyId tells the caller which key was used.
                using (MemoryStream dataStream = new MemoryStream(data))
                {
                    DecryptRequest request = new DecryptRequest
                    {
                        CiphertextBlob = dataStream,
                        EncryptionContext = BuildEncryptionContext(encryptionContext)
                    };
                    DecryptResponse response = await client.DecryptAsync(request).ConfigureAwait(false);
                    try
                    {
                        retVal.DecryptedBytes = response.Plaintext.ToArray();
                        retVal.MasterKeyId = response.KeyId;

                    }
                    finally
                    {
                        // Only the plaintext stream is disposed here, and it is released even if
                        // copying it out fails.
                        response.Plaintext.Dispose();
                    }
                }
            }

            return retVal;
        }
        /// <summary>
        /// Discards the key ID and keeps only the plaintext bytes.
        /// </summary>
        public byte[] Decrypt(byte[] data, IDictionary<string, string> encryptionContext = null, string toolName = null) => Decrypt(data, out _, encryptionContext, toolName);
        public byte[] Decrypt(byte[] data, out string keyId, IDictionary<string, string> encryptionContext = null, string toolName = null)
        {
            byte[] retVal = null;
            using (AmazonKeyManagementServiceClient client = CreateClient())
            {
                client.BeforeRequestEvent += GetClientBeforeRequestEventHandler(toolName);

                using (MemoryStream dataStream = new MemoryStream(data))
                {
                    DecryptRequest request = new DecryptRequest
                    {
                        CiphertextBlob = dataStream,
                        EncryptionContext = BuildEncryptionContext(encryptionContext)
                    };
                    // A service failure propagates out of the call, so keyId is only assigned on
                    // success.
                    DecryptResponse response = client.Decrypt(request);
                    try
                    {
                        retVal = response.Plaintext.ToArray();
                        keyId = response.KeyId;
                    }
                    finally
                    {
                        response.Plaintext.Dispose();
                    }
                }
            }

            return retVal;
        }
        /// <summary>
        /// Builds a closure over toolName, so every request sent by the subscribed client uses the
        /// same header values.
        /// </summary>
        private RequestEventHandler GetClientBeforeRequestEventHandler(string toolName)
        {
            return new RequestEventHandler((object sender, RequestEventArgs e) =>
                {
                    if (e is WebServiceRequestEventArgs req)
                    {
                        // Overwrites any SDK-set User-Agent with the caller's tool name, or with
                        // the configured default when none is given.
                        req.Headers["User-Agent"] = !string.IsNullOrEmpty(toolName) ? toolName : _config.DefaultToolName;

                        // With no annotations configured, only the User-Agent is changed.
                        _config.Annotations?.AddHeader(req);
                    }
                }
            );
        }

        /// <summary>
        /// Returns a new dictionary on every call, so the shared default context is never modified.
        /// Caller entries override defaults with the same key. {Product:MeldaRix} plus {Product:X,
        /// FileId:1} gives {Product:X, FileId:1}.
        /// </summary>
        private Dictionary<string, string> BuildEncryptionContext(IDictionary<string, string> encryptionContext = null)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>(_config.DefaultEncryptionContext ?? new Dictionary<string, string>());

            if (encryptionContext != null)
            {
                foreach (KeyValuePair<string, string> pair in encryptionContext)
                {
                    retVal[pair.Key] = pair.Value;
                }
            }

            return retVal;
        }
    }
}
