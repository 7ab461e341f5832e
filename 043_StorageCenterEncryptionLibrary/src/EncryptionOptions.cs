/*
 * Settings bound through the options pattern. The wrapper reads FipsOnly to choose compliant
 * algorithms, and the KMS group holds the AWS key management credentials and endpoint.
 */
using System.Diagnostics.CodeAnalysis;

namespace StorageCenter.EncryptionLibrary
{
    public class EncryptionOptions
    {
        #region Fips

        public bool FipsOnly { get; set; }

        #endregion

        #region KMS

        public string AwsKmsAccessKey { get; set; }

        public string AwsKmsSecretKey { get; set; }

        public string SecretS3EncryptionValue { get; set; }

        public string SharedEncryptionSecretKey { get; set; }

        public bool DisableEncryption { get; set; }

        public string AwsKmsServiceUrl { get; set; }

        #endregion
    }
}
