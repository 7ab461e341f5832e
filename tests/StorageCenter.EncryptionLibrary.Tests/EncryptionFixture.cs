/*
 * Shared test helpers. They hold one fixed set of options, build an Encryption from its
 * key-provider factory and wrapper, make repeatable pseudo-random data, and read a stream to its
 * end.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using StorageCenter.EncryptionLibrary;
using StorageCenter.EncryptionLibrary.KMS;

namespace StorageCenter.EncryptionLibrary.Tests;

internal static class EncryptionFixture
{
    /// <summary>
    /// One options instance is shared by every test, so keys and settings match between writing and
    /// reading.
    /// </summary>
    public static IOptions<EncryptionOptions> Options { get; } = Microsoft.Extensions.Options.Options.Create(new EncryptionOptions
    {
        SharedEncryptionSecretKey = "00112233445566778899AABBCCDDEEFF00112233445566778899AABBCCDDEEFF",
        SecretS3EncryptionValue = "first|second|third",
    });

    public static Encryption Create()
        => new Encryption(Options, new KmsProviderFactory(Options), new EncryptionWrapper(Options), NullLogger<Encryption>.Instance);

    public static byte[] Data(int length)
    {
        var data = new byte[length];
        // Seeding Random with the length makes each length give the same bytes on every call.
        new Random(length).NextBytes(data);
        return data;
    }

    public static byte[] ReadAll(Stream stream)
    {
        using var ms = new MemoryStream();
        // CopyTo reads until the stream ends, so the result holds everything the stream yields.
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
