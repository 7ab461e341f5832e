using System;

namespace MeldaRix.Libraries.StorageCenter.SplitFile;

// SplitFileHeader
// Represents the headers contained at the beginning of chunks of a split file.
// Also provides methods to read and create these headers in an exchange byte array.
//
// You should probably make sure values are valid before calling ToByteArray.
//
public class SplitFileHeader
{
    /// <summary>
    /// Layout: 0-7 magic, 8-15 FileSetId, 16-23 TotalFileSize, 24-27 ChunkSize, 28-29 ChunkNumber,
    /// 30-31 TotalChunks, 32-39 CRC-64 of bytes 0-31.
    /// </summary>
    public const int HeaderSize = 40;
    private static byte[] magicConstant = { 0x07, 0xe6, 0xf9, 0x3d, 0xba, 0xc2, 0x81, 0x45 };

    // Member variables
    private ulong fileSetId;
    private ulong totalFileSize;
    private uint chunkSize;
    private ushort chunkNumber;
    private ushort totalChunks;


    public SplitFileHeader()
    {
        this.fileSetId = 0;
        this.totalFileSize = 0;
        this.chunkSize = 0;
        this.chunkNumber = 0;
        this.totalChunks = 0;
    }

    public ulong TotalFileSize
    {
        get => totalFileSize;
        set => totalFileSize = value;
    }

    public ulong FileSetId
    {
        get => fileSetId;
        set => fileSetId = value;
    }

    public uint ChunkSize
    {
        get => chunkSize;
        set => chunkSize = value;
    }

    public ushort ChunkNumber
    {
        get => chunkNumber;
        set => chunkNumber = value;
    }

    public ushort TotalChunks
    {
        get => totalChunks;
        set => totalChunks = value;
    }

    // ByteArray Methods

    public static SplitFileHeader? FromByteArray(byte[] b)
    {
        // Same as reading at offset 0.
        return (FromByteArray(b, 0));
    }


    /// <summary>
    /// The caller must ensure that offset + 8 lies within b. Only the magic bytes are compared.
    /// </summary>
    public static bool MatchesMagicConstant(byte[] b, int offset)
    {
        for (var i = 0; i < magicConstant.Length; i++)
        {
            if (b[offset + i] != magicConstant[i]) return false;
        }

        return true;
    }

    /// <summary>
    /// Every rejection returns null rather than throwing.
    /// </summary>
    public static SplitFileHeader? FromByteArray(byte[] b, int offset)
    {
        var h = new SplitFileHeader();

        // Input to header wasn't large enough
        if (offset + SplitFileHeader.HeaderSize > b.Length)
        {
            return null;
        }

        // Check magic number 
        if (!MatchesMagicConstant(b, offset))
        {
            return null; // Isn't a SplitFileHeader, magic number didn't match
        }

        //
        // Keep reading headers and test CRC

        //
        // First test the CRC of the bits we just read
        //
        var storedCrc = BitConverter.ToUInt64(b, offset + 32);

        // The CRC covers bytes 0-31, magic included, but not the CRC field itself.
        var crc = Crc64.Calculate(b, offset, 32);
        if (crc != storedCrc)
        {
            return null; // CRC doesn't match or file isn't a SplitFileHeader.
        }

        //
        // We can read the header's contents now that we have checked the CRC.
        //

        h.FileSetId = BitConverter.ToUInt64(b, offset + 8);
        // BitConverter uses the machine byte order, so writer and reader must share it.
        h.TotalFileSize = BitConverter.ToUInt64(b, offset + 16);
        h.ChunkSize = BitConverter.ToUInt32(b, offset + 24);
        h.ChunkNumber = BitConverter.ToUInt16(b, offset + 28);
        h.TotalChunks = BitConverter.ToUInt16(b, offset + 30);

        //
        // Do some simple checks to see if this is really a valid chunk header
        //

        if (h.ChunkNumber >= h.TotalChunks)
        {
            // ChunkNumber is zero-based, so the valid range is 0..TotalChunks-1. A TotalChunks of
            // 0 is always rejected.
            return null;
        }

        if (h.ChunkSize > h.TotalFileSize)
        {
            // The last chunk may be smaller, but no chunk can exceed the whole file.
            return null;
        }

        return h;
    }

    // Populates an externally supplied byte array
    public void ToByteArray(byte[] b, int offset)
    {
        // Input to header wasn't large enough
        if (offset + SplitFileHeader.HeaderSize > b.Length)
        {
            throw new System.InvalidOperationException("SplitFileHeader destination array is not large enough.");
        }

        //
        // Prefill header with magic constant
        //
        for (var i = 0; i < magicConstant.Length; i++)
        {
            // The magic goes in first because the CRC, written last, covers bytes 0-31 including
            // it. All fields must be in place before the CRC is computed.
            b[offset + i] = magicConstant[i];
        }

        //
        // Fill contents in header
        //

        // FileSetID is in bytes 8-15
        Array.Copy(BitConverter.GetBytes(this.FileSetId), 0, b, offset + 8, 8);

        // Total file size is in bytes 16-23
        Array.Copy(BitConverter.GetBytes(this.TotalFileSize), 0, b, offset + 16, 8);

        // ChunkSize in bytes 24-27
        Array.Copy(BitConverter.GetBytes(this.ChunkSize), 0, b, offset + 24, 4);

        // Chunk Number in bytes 28-29
        Array.Copy(BitConverter.GetBytes(this.ChunkNumber), 0, b, offset + 28, 2);

        // Total Chunks in bytes 30-31
        Array.Copy(BitConverter.GetBytes(this.TotalChunks), 0, b, offset + 30, 2);

        //
        // Compute and store a CRC-64 checksum in the bytes 32-39
        //
        Array.Copy(BitConverter.GetBytes(Crc64.Calculate(b, offset, 32)), 0, b, offset + 32, 8);
    }
}
