using System.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.Common.Tests;

[Collection(CommonAppFoldersCollection.Name)]
public class PlatformEncryptionTests
{
    [Fact]
    public void Protects_and_unprotects_for_real()
    {
        using var root = new TempRoot();
        const string secret = "pass phrase – ü";

        var protectedText = PlatformEncryption.ProtectBase64(secret);

        Assert.NotEqual(secret, protectedText);
        Assert.DoesNotContain(secret, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText)));
        Assert.Equal(secret, PlatformEncryption.UnprotectBase64(protectedText));
    }

    [Fact]
    public void Refuses_foreign_input()
    {
        using var root = new TempRoot();
        var protectedText = PlatformEncryption.ProtectBase64("secret");
        var tampered = Convert.FromBase64String(protectedText);
        tampered[tampered.Length - 1] ^= 0xFF;

        Assert.ThrowsAny<CryptographicException>(() => PlatformEncryption.UnprotectBase64(Convert.ToBase64String(tampered)));
        Assert.ThrowsAny<CryptographicException>(() => PlatformEncryption.UnprotectBase64(Convert.ToBase64String(new byte[64])));
        Assert.Throws<FormatException>(() => PlatformEncryption.UnprotectBase64("not base64!"));
    }
}
