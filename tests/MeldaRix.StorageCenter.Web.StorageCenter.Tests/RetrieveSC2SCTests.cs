/*
 * Tests the RetrieveSC2SC handler, which serves a file from the persistent storage folder
 * encrypted with RC4. Url builds each request with a parameter hash made from the zone secret, the
 * action name, the base path and the file path. Store writes known bytes where the handler looks
 * for the file, and Decrypt rebuilds the key from the zone secret and key parameters plus the IV
 * in RetrieveSC2SCKey.txt to reverse the cipher.
 */
using System.Net;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using StorageCenter.EncryptionLibrary.RC4;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

[Collection("site")]
public class RetrieveSC2SCTests
{
    private const string BasePath = @"\\s3\bucket1";
    private readonly SiteFixture _site;
    private readonly HttpClient _client;

    public RetrieveSC2SCTests(SiteFixture site)
    {
        _site = site;
        _client = site.CreateClient();
    }

    /// <summary>
    /// The a parameter hashes the zone secret with Retrieve, BasePath and the file path, so any
    /// change to p or f needs a new hash.
    /// </summary>
    private string Url(string filePath, string part = null) =>
        "/RetrieveSC2SC.ashx?k=development&p=" + Uri.EscapeDataString(BasePath) + "&f=" + Uri.EscapeDataString(filePath) +
        "&a=" + global::StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(_site.ZoneSecret, "Retrieve", BasePath, filePath) +
        (part == null ? "" : "&part=" + part);

    private byte[] Decrypt(byte[] data, params string[] keyParameters)
    {
        string key = global::StorageCenter.Libraries.Encryption.Wrapper.CreateParameterHash().Generate(_site.ZoneSecret, keyParameters);
        // Only the first line of the key file, trimmed, is used as the IV.
        var iv = File.ReadLines(Path.Combine(_site.StorageLocation, "RetrieveSC2SCKey.txt")).First().Trim();
        var plain = new byte[data.Length];
        // RC4 is a stream cipher, so one TransformBlock over the whole body with a fresh transform
        // recovers the plain bytes.
        new RC4CryptoTransform(new CloudStorage().GetRawKeyBytes(key, iv)).TransformBlock(data, 0, data.Length, plain, 0);
        return plain;
    }

    private byte[] Store(string filePath, int length)
    {
        // Each byte is i*7 truncated to a byte; for example, index 40 gives 280 - 256 = 24, so the
        // content varies and a wrong decryption shows up.
        var content = Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        var cached = Path.Combine(_site.StorageLocation, PathSelector.PersistentStorageDirName,
            SFPathUtils.MakeLocalCacheFilenameForKey("bucket1", filePath));
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllBytes(cached, content);
        return content;
    }

    [Fact]
    public async Task StoredFile_ComesBackRc4EncryptedWithTheFileKey()
    {
        var content = Store("a1/report.dat", 300_000);

        var response = await _client.GetAsync(Url("a1/report.dat"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = await response.Content.ReadAsByteArrayAsync();
        Assert.NotEqual(content, body);
        Assert.Equal(content, Decrypt(body, "file-key", BasePath, "a1/report.dat"));
    }

    [Fact]
    public async Task FirstBlockRequest_TellsHowToResume()
    {
        var content = Store("a1/blocks.dat", 1000);

        var response = await _client.GetAsync(Url("a1/blocks.dat", "-2"));

        Assert.Equal("1000", response.Headers.GetValues("X-MeldaRix-Size").Single());
        Assert.Equal("0", response.Headers.GetValues("X-MeldaRix-Start").Single());
        Assert.True(Guid.TryParseExact(response.Headers.GetValues("X-MeldaRix-RC").Single(), "n", out _));
        // The block key adds the start offset 0 after the file path.
        Assert.Equal(content, Decrypt(await response.Content.ReadAsByteArrayAsync(), "file-key", BasePath, "a1/blocks.dat", "0"));
    }

    [Fact]
    public async Task Refusals()
    {
        // A path that climbs out of the base with .. is refused with 403 and a plain message, even
        // though its hash is valid.
        var traversal = await _client.GetAsync(Url("a1/../../secret.dat"));
        Assert.Equal(HttpStatusCode.Forbidden, traversal.StatusCode);
        Assert.Equal("Invalid file.", await traversal.Content.ReadAsStringAsync());

        // Putting a 0 in front of the hash makes it no longer match, which gives 401.
        var badHash = await _client.GetAsync(Url("a1/report.dat").Replace("&a=", "&a=0"));
        Assert.Equal(HttpStatusCode.Unauthorized, badHash.StatusCode);
    }
}
