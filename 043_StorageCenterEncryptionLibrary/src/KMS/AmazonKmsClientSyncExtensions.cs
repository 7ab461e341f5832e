#if !NETFRAMEWORK
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;

namespace StorageCenter.EncryptionLibrary.KMS
{
    /// <summary>
    /// The AWS SDK offers its synchronous calls only in its .NET Framework build; on modern .NET
    /// the provider's synchronous calls run the asynchronous ones and wait for them.
    /// </summary>
    internal static class AmazonKmsClientSyncExtensions
    {
        public static DescribeKeyResponse DescribeKey(this IAmazonKeyManagementService client, string keyId)
            => client.DescribeKeyAsync(new DescribeKeyRequest { KeyId = keyId }).ConfigureAwait(false).GetAwaiter().GetResult();

        public static GenerateDataKeyResponse GenerateDataKey(this IAmazonKeyManagementService client, GenerateDataKeyRequest request)
            => client.GenerateDataKeyAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();

        public static DecryptResponse Decrypt(this IAmazonKeyManagementService client, DecryptRequest request)
            => client.DecryptAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
    }
}
#endif
