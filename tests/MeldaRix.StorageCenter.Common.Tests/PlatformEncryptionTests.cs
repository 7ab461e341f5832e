/*
 * Checks the platform protection helpers on the strings they protect. Protecting must hide the
 * text and round-trip it exactly. Unprotecting must refuse altered bytes, foreign bytes and text
 * that is not base64. Values protected elsewhere must be read once their key ring is copied into
 * the configs folder's keys subfolder. Each test holds a TempRoot for its whole run and disposes
 * it at the end.
 */
using System.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.Common.Tests;

[Collection(CommonAppFoldersCollection.Name)]
public class PlatformEncryptionTests
{
    [Fact]
    public void Protects_and_unprotects_for_real()
    {
        using var root = new TempRoot();
        // The en dash and the ü make the round trip carry non-ASCII characters, so a lossy
        // encoding of the plain text would fail the final equality check.
        const string secret = "pass phrase – ü";

        var protectedText = PlatformEncryption.ProtectBase64(secret);

        Assert.NotEqual(secret, protectedText);
        // Decoding the base64 and searching the raw bytes for the UTF-8 text shows protection does
        // more than re-encode the input.
        Assert.DoesNotContain(secret, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(protectedText)));
        Assert.Equal(secret, PlatformEncryption.UnprotectBase64(protectedText));
    }

    [Fact]
    public void Refuses_foreign_input()
    {
        using var root = new TempRoot();
        var protectedText = PlatformEncryption.ProtectBase64("secret");
        var tampered = Convert.FromBase64String(protectedText);
        // XOR with 0xFF flips every bit of the last byte, so the payload keeps its length but no
        // longer matches what was protected.
        tampered[tampered.Length - 1] ^= 0xFF;

        Assert.ThrowsAny<CryptographicException>(() => PlatformEncryption.UnprotectBase64(Convert.ToBase64String(tampered)));
        // Sixty-four zero bytes are well-formed base64 that this key ring never produced, and they
        // must be refused as a cryptographic failure.
        Assert.ThrowsAny<CryptographicException>(() => PlatformEncryption.UnprotectBase64(Convert.ToBase64String(new byte[64])));
        // The exclamation mark and spaces are outside the base64 alphabet, so this fails while
        // decoding, before any decryption, and with a different exception type.
        Assert.Throws<FormatException>(() => PlatformEncryption.UnprotectBase64("not base64!"));
    }

    /// <summary>
    /// One configs folder serves both generations: each value was protected with the key ring in
    /// PlatformEncryptionKeys/ by one build (net10.0, and net48 under Mono), and this build reads both.
    /// </summary>
    [Theory]
    [InlineData("CfDJ8F0D9mCXYJdKpK9jX0cDXWWeoBMlwjortT45whmedZm7h8KF6uM+HSBTfpBmlLU6NFSQ5p+z5fAggyumgvk2EBOwrIBfNBQ9gz9LsD63e5HA5Oe/i5Jzjoj9lNTjuqVo6g==")]
    [InlineData("CfDJ8F0D9mCXYJdKpK9jX0cDXWXJyg/yd8EUua1pjS67OcoCpwkLJTJFjrODzAOmQbGOaJKzTbNQ2QFd1rEr9V07KsSZJRZRt65ZkP8qfqzMpFLqeY9ZPzS5l1259FsZcuiyVQ==")]
    public void Unprotects_what_either_build_protected_with_the_shared_key_ring(string protectedText)
    {
        using var root = new TempRoot();
        // The keys subfolder is created first, because File.Copy does not create missing folders.
        Directory.CreateDirectory(Path.Combine(CommonAppFolders.ConfigsFolder, "keys"));
        // The key ring files ship in a PlatformEncryptionKeys folder beside the test assembly and
        // are copied one by one under their own file names.
        foreach (var key in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(PlatformEncryptionTests).Assembly.Location)!, "PlatformEncryptionKeys")))
        {
            File.Copy(key, Path.Combine(CommonAppFolders.ConfigsFolder, "keys", Path.GetFileName(key)));
        }

        Assert.Equal("pass phrase", PlatformEncryption.UnprotectBase64(protectedText));
    }
}
