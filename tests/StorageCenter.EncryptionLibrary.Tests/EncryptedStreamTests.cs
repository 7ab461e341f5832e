/*
 * Tests the encrypting streams from EncryptionFixture.Create() by writing plaintext through a
 * write-mode stream, then reading it back through a read-mode stream over the stored bytes. The
 * "doc.aenc" and "doc.renc" object keys are the only argument that differs between the XTS-AES and
 * RC4 cases. Further checks cover the stored length, seeking from the end, one known-answer vector
 * for the raw XTS stream, and range reads that fetch only part of the stored object through a
 * RangeStreamFactory.
 */
using StorageCenter.EncryptionLibrary.Model;

namespace StorageCenter.EncryptionLibrary.Tests;

public class EncryptedStreamTests
{
    private const string FileKey = "0123456789ABCDEF0123456789ABCDEF";

    [Fact]
    public void XtsAesFileStream_RoundTrips()
    {
        var encryption = EncryptionFixture.Create();
        // One sector plus 1000 bytes, so the data fills the first sector and ends partway through
        // a second one.
        var plain = EncryptionFixture.Data(Encryption.SectorSize + 1000);
        var path = Path.GetTempFileName();
        try
        {
            using (var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
            using (var stream = encryption.GetEncryptionObject(file, "bucket", "doc.aenc", FileKey, CryptoStreamMode.Write))
            {
                stream.Write(plain, 0, plain.Length);
            }

            // The stored file must be exactly the length that CalculateAESEncryptedLength predicts
            // for the plaintext length.
            Assert.Equal(encryption.CalculateAESEncryptedLength(plain.Length), new FileInfo(path).Length);
            // Comparing only the first 64 bytes is enough to show the stored bytes are not the
            // plaintext.
            Assert.NotEqual(plain.Take(64), File.ReadAllBytes(path).Take(64));

            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var stream = encryption.GetEncryptionObject(file, "bucket", "doc.aenc", FileKey, CryptoStreamMode.Read))
            {
                Assert.Equal(plain, EncryptionFixture.ReadAll(stream));
            }
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void XtsAesStream_SeeksFromEndWithNegativeOffset()
    {
        var encryption = EncryptionFixture.Create();
        var plain = EncryptionFixture.Data(1000);
        var encrypted = new MemoryStream();
        using (var stream = encryption.GetEncryptionObject(encrypted, "bucket", "doc.aenc", FileKey, CryptoStreamMode.Write))
        {
            stream.Write(plain, 0, plain.Length);
        }

        using var reader = encryption.GetEncryptionObject(new MemoryStream(encrypted.ToArray()), "bucket", "doc.aenc", FileKey, CryptoStreamMode.Read);
        // Seeking relative to the end counts from the plaintext length of 1000, so -10 lands at
        // 990 rather than at a position in the stored bytes.
        Assert.Equal(990, reader.Seek(-10, SeekOrigin.End));
        var tail = new byte[10];
        Assert.Equal(10, reader.Read(tail, 0, tail.Length));
        Assert.Equal(plain.Skip(990), tail);
    }

    [Fact]
    public void XtsAes128_MatchesIeee1619Vector1()
    {
        // IEEE 1619-2007 annex B, vector 1: both keys zero, data unit 0, 32 zero bytes.
        var wrapper = new EncryptionWrapper(EncryptionFixture.Options);
        var output = new MemoryStream();
        using (var stream = wrapper.CreateXtsCryptoStream(output, new byte[32], CryptoStreamMode.Write))
        {
            stream.Write(new byte[32], 0, 32);
        }

        // Only the first 32 bytes of output are compared against the vector's ciphertext.
        Assert.Equal("917cf69ebd68b2ec9b9fe9a3eadda692cd43d2f59598ed858c02c2652fbf922e", Utils.BytesToHex(output.ToArray().Take(32).ToArray()));
    }

    [Fact]
    public void RC4Stream_RoundTrips()
    {
        var encryption = EncryptionFixture.Create();
        var plain = EncryptionFixture.Data(5000);
        var encrypted = new MemoryStream();
        using (var stream = encryption.GetEncryptionObject(encrypted, "bucket", "doc.renc", FileKey))
        {
            stream.Write(plain, 0, plain.Length);
        }

        // RC4 output is exactly as long as its input, so the stored object has no header or
        // padding.
        Assert.Equal(plain.Length, encrypted.Length);
        Assert.NotEqual(plain, encrypted.ToArray());

        using var reader = encryption.GetEncryptionObject(new MemoryStream(encrypted.ToArray()), "bucket", "doc.renc", FileKey, CryptoStreamMode.Read);
        Assert.Equal(plain, EncryptionFixture.ReadAll(reader));
    }

    [Theory]
    [InlineData("doc.aenc")]
    [InlineData("doc.renc")]
    public async Task ByteRangeOfEncryptedFile_ReadsBackRight(string objectKey)
    {
        var encryption = EncryptionFixture.Create();
        var plain = EncryptionFixture.Data(Encryption.SectorSize + 5000);
        var encrypted = new MemoryStream();
        using (var stream = encryption.GetEncryptionObject(encrypted, "bucket", objectKey, FileKey, CryptoStreamMode.Write))
        {
            stream.Write(plain, 0, plain.Length);
        }

        var stored = encrypted.ToArray();
        var requested = new List<ByteRange>();
        // Serves each requested range as a slice of the stored bytes and records it, so the test
        // can check what was fetched.
        RangeStreamFactory factory = (range, ct) =>
        {
            requested.Add(range);
            int start = (int)range.Start;
            // The slice is clipped at the end of the stored bytes when a range runs past them.
            int length = (int)Math.Min(range.Length, stored.Length - start);
            return Task.FromResult<Stream>(new MemoryStream(stored, start, length));
        };

        // A range across the first sector boundary, not aligned to AES blocks.
        var byteRange = new ByteRange(Encryption.SectorSize - 1003, 2500);
        // The range starts 1003 bytes before the sector boundary and ends 1497 bytes after it.
        using var rangeStream = await encryption.GetEncryptionObjectAsync(factory, "bucket", objectKey, FileKey, byteRange);

        Assert.Equal(plain.Skip((int)byteRange.Start).Take((int)byteRange.Length), EncryptionFixture.ReadAll(rangeStream));
        // Exactly one fetch must be made, and it must cover fewer than 4000 bytes for the 2500
        // bytes asked for, so the whole object is not read.
        Assert.True(requested.Single().Length < 4000);
    }
}
