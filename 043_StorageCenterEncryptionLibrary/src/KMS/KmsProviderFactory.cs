/*
 * Creates IKmsProvider instances either from a key ID or from a provider ID string such as
 * "aws:eu-west-1". Credentials and an optional service URL come from EncryptionOptions, which are
 * read once in the constructor. Every provider receives the shared _providerConfig and the
 * caller's annotations. AWS is the only provider recognised, and anything else throws
 * ApplicationException.
 */
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;

namespace StorageCenter.EncryptionLibrary.KMS
{
    public class KmsProviderFactory : IKmsProviderFactory
    {
        private readonly EncryptionOptions _options;
        /// <summary>
        /// This one instance is shared by every provider this factory creates. Every context gets
        /// Product=MeldaRix, so existing keys only decrypt while this pair stays unchanged.
        /// </summary>
        private readonly KmsProviderConfig _providerConfig = new KmsProviderConfig
        {
            DefaultEncryptionContext = new Dictionary<string, string>
            {
                { "Product", "MeldaRix" }
            },
            DefaultToolName = "MeldaRix Storage Center"
        };

        public KmsProviderFactory(IOptions<EncryptionOptions> options)
        {
            _options = options.Value;
        }

        public IKmsProvider GetNewKmsProviderFromKeyId(string keyId, CloudTrailAnnotations annotations = null)
        {
            IKmsProvider retVal = null;
            // Aliases pass this check, but their region resolves to us-east-1, so an alias in
            // another region needs a service URL or the provider-ID path.
            if (AwsKmsProvider.IsAwsKmsKeyId(keyId))
            {
                // For "arn:aws:kms:ap-south-1:123456789012:key/<uuid>" the provider targets
                // ap-south-1.
                retVal = new AwsKmsProvider(_options.AwsKmsAccessKey, _options.AwsKmsSecretKey, AwsKmsProvider.GetAwsKmsKeyRegion(keyId), _providerConfig, annotations, _options.AwsKmsServiceUrl);
            }

            if (retVal == null)
            {
                throw new ApplicationException($"KMS provider for this key was not found.");
            }

            return retVal;
        }
        public IKmsProvider GetNewProviderFromProviderId(string providerId, CloudTrailAnnotations annotations = null)
        {
            IKmsProvider retVal = null;
            // The prefix check ignores case, so "AWS:eu-west-1" is accepted. A null providerId
            // throws NullReferenceException here.
            if (providerId.StartsWith(AwsKmsProvider.ProviderId, StringComparison.InvariantCultureIgnoreCase))
            {
                // Empty entries are dropped, so "aws::eu-west-1" still yields eu-west-1 at index
                // 1. Parts after index 1 are ignored.
                string[] idParts = providerId.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                // A bare "aws" splits to one part and is rejected, because no region can be taken
                // from it.
                if (idParts.Length < 2)
                {
                    throw new ApplicationException($"KMS provider with ID {providerId} was not found.");
                }

                retVal = new AwsKmsProvider(_options.AwsKmsAccessKey, _options.AwsKmsSecretKey, idParts[1], _providerConfig, annotations, _options.AwsKmsServiceUrl);
            }

            if (retVal == null)
            {
                throw new ApplicationException($"KMS provider with ID {providerId} was not found.");
            }

            return retVal;
        }
    }
}
