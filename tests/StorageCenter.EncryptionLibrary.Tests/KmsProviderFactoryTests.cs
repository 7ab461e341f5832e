/*
 * Checks how KmsProviderFactory maps a key ID or a provider ID to a provider. Every accepted key
 * form must give an AwsKmsProvider whose provider info names a region, and unrecognized input must
 * throw.
 */
using StorageCenter.EncryptionLibrary.KMS;

namespace StorageCenter.EncryptionLibrary.Tests;

public class KmsProviderFactoryTests
{
    /// <summary>
    /// A bare key ID gives aws:us-east-1. A key ARN in eu-west-1 gives aws:eu-west-1. Both alias
    /// forms give aws:us-east-1, even the alias ARN that names eu-west-1.
    /// </summary>
    [Theory]
    [InlineData("1234abcd-12ab-34cd-56ef-1234567890ab", "aws:us-east-1")]
    [InlineData("arn:aws:kms:eu-west-1:111122223333:key/1234abcd-12ab-34cd-56ef-1234567890ab", "aws:eu-west-1")]
    [InlineData("alias/storage-files", "aws:us-east-1")]
    [InlineData("arn:aws:kms:eu-west-1:111122223333:alias/storage-files", "aws:us-east-1")]
    public void KeyId_PicksAwsProviderInItsRegion(string keyId, string providerInfo)
    {
        var factory = new KmsProviderFactory(EncryptionFixture.Options);

        var provider = factory.GetNewKmsProviderFromKeyId(keyId);

        Assert.IsType<AwsKmsProvider>(provider);
        Assert.Equal(providerInfo, provider.GetProviderInfo(keyId));
    }

    [Fact]
    public void UnknownKeyOrProvider_Throws()
    {
        var factory = new KmsProviderFactory(EncryptionFixture.Options);

        // An unrecognized key ID, a provider ID without a region, and the provider ID
        // "azure:westeurope" must each raise ApplicationException.
        Assert.Throws<ApplicationException>(() => factory.GetNewKmsProviderFromKeyId("not-a-key"));
        Assert.Throws<ApplicationException>(() => factory.GetNewProviderFromProviderId("aws"));
        Assert.Throws<ApplicationException>(() => factory.GetNewProviderFromProviderId("azure:westeurope"));
    }
}
