/*
 * Checks how encryption settings travel in an object path, how a null key is rejected, and the MD5
 * helper. The path round trip is: a new key from GetEncryptionParamsWithNewKey, then
 * FormatFilePath, then GetEncryptionParamsFromFilePath, which must give back the same mode and
 * key.
 */
using StorageCenter.EncryptionLibrary.Extensions;
using StorageCenter.EncryptionLibrary.Model;

namespace StorageCenter.EncryptionLibrary.Tests;

public class ObjectKeyTests
{
    [Theory]
    [InlineData(false, FileEncryptionMode.ClientSideRC4, "folder/doc.txt.renc")]
    [InlineData(true, FileEncryptionMode.ClientSideAes, "folder/doc.txt.aenc")]
    public void FilePath_CarriesModeAndKey(bool useAes, FileEncryptionMode mode, string objectKey)
    {
        var encryption = EncryptionFixture.Create();
        var encryptionParams = encryption.GetEncryptionParamsWithNewKey(useAes, "doc");

        // The suffix depends on useAes: false adds ".renc" and true adds ".aenc".
        var filePath = encryption.FormatFilePath("folder/doc.txt", encryptionParams);
        var parsed = encryption.GetEncryptionParamsFromFilePath(filePath);

        // The key's plain text follows a "*" after the suffixed object key.
        Assert.Equal(objectKey + "*" + encryptionParams.EncryptionKey.PlainTextValue, filePath);
        Assert.Equal(mode, parsed.Mode);
        Assert.Equal(encryptionParams.EncryptionKey.PlainTextValue, parsed.EncryptionKey.PlainTextValue);
        // Redaction keeps the path and replaces only the key part with "XXXXXXXX".
        Assert.Equal(objectKey + "*XXXXXXXX", encryption.RedactEncryptionKeyFromFilePath(filePath));
    }

    [Fact]
    public void EncryptedPathWithoutKey_Throws()
    {
        var encryption = EncryptionFixture.Create();

        // An encrypted suffix with a null key throws ArgumentException.
        Assert.Throws<ArgumentException>(() => encryption.GetEncryptionObject(new MemoryStream(), "bucket", "doc.aenc", null));
        // A path with no "*" key part throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => encryption.GetEncryptionParamsFromFilePath("doc.kenc"));
    }

    [Fact]
    public void Md5OfFile_IsTheMd5OfItsBytes()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "The quick brown fox jumps over the lazy dog");
            var md5 = new EncryptionWrapper(EncryptionFixture.Options).CreateMD5Object();

            // The expected text is the known MD5 digest of this sentence, written in lowercase
            // hex.
            Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", md5.GetStringFromFile(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
