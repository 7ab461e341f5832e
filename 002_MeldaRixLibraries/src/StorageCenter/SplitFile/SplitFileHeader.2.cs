using System;

namespace MeldaRix.Libraries.StorageCenter.SplitFile
{
	/// <summary>
	/// Fixed 40-byte layout: 8-byte magic, 24 bytes of fields, then an 8-byte CRC64 over the first
	/// 32 bytes. Fields go through BitConverter, so their byte order is the machine's own.
	/// </summary>
	public class SplitFileHeader
	{
		private static byte[] magicConstant = new byte[] { (byte)0x07, (byte)0xE6, (byte)0xF9, (byte)0x3D, (byte)0xBA, (byte)0xC2, (byte)0x81, (byte)0x45 };

		// Current size of header is 40 bytes
		public const int HeaderSize = 40;

		private ulong fileSetId;
		private ulong totalFileSize;
		private uint chunkSize;
		private UInt16 chunkNumber;
		private UInt16 totalChunks;

		// The first part of the header is the magic constant (8 bytes)
		// The second part of the header is the file
		//		a GUID that identifes  the fileset, This can be a Guid type in the future based off how the caller uses it).
		//		the total size of the file
		//		the size of the next chunk
		//		the position of the current chunk in the file (0 based).
		//		the total number of chunks
		// The last 8 bytes hold a CRC64 of the first 32 bytes
		public SplitFileHeader()
		{
			this.fileSetId = 0;
			this.totalFileSize = 0;

			this.chunkSize = 0;
			this.chunkNumber = 0;
			this.totalChunks = 0;
		}

		public UInt64 TotalFileSize
		{
			get
			{
				return totalFileSize;
			}
			set
			{
				totalFileSize = value;
			}
		}

		public UInt64 FileSetId
		{
			get
			{
				return fileSetId;
			}
			set
			{
				fileSetId = value;
			}
		}

		public uint ChunkSize
		{
			get
			{
				return chunkSize;
			}
			set
			{
				chunkSize = value;
			}
		}

		public UInt16 ChunkNumber
		{
			get
			{
				return chunkNumber;
			}
			set
			{
				chunkNumber = value;
			}
		}

		public UInt16 TotalChunks
		{
			get
			{
				return totalChunks;
			}
			set
			{
				totalChunks = value;
			}
		}

		public static SplitFileHeader FromByteArray(byte[] b)
		{
            return FromByteArray(b, 0);
		}
		
		public static bool MatchesMagicConstant(byte[] b, int offset)
		{     
            for (int i = 0; i < magicConstant.Length; i++)
            {
                if (b[offset + i] != magicConstant[i])
                    return false;
            }
            return true;
		}

		/// <summary>
		/// Returns null instead of throwing for a short buffer, a wrong magic, a CRC mismatch or
		/// inconsistent fields. The length check comes first, so the magic and CRC reads stay
		/// inside the array.
		/// </summary>
		public static SplitFileHeader FromByteArray(byte[] b, int offset)
		{
			SplitFileHeader v = new SplitFileHeader();

			// throw some sanity checks in here so this is more usefull
			if (offset + SplitFileHeader.HeaderSize > b.Length)
			{
				return null;
			}

			if (!SplitFileHeader.MatchesMagicConstant(b, offset))
			{
				return null;
			}

			// The stored CRC sits at offset+32 and covers offset..offset+31, which is the magic
			// plus all fields.
			UInt64 crc = BitConverter.ToUInt64(b, offset+32);
			UInt64 ourcrc = Crc64.Calculate(b, offset, 32);
			if (ourcrc != crc)
			{
				return null;
			}

            // Field offsets from the header start are: id 8, total size 16, chunk size 24, chunk
            // number 28, total chunks 30. The last field ends at 32, exactly where the CRC begins.
            v.FileSetId = BitConverter.ToUInt64(b, offset + magicConstant.Length);
            v.TotalFileSize = BitConverter.ToUInt64(b, offset + magicConstant.Length + 8);
            v.ChunkSize = BitConverter.ToUInt32(b, offset + magicConstant.Length + 16);
            v.ChunkNumber = BitConverter.ToUInt16(b, offset + magicConstant.Length + 20);
            v.TotalChunks = BitConverter.ToUInt16(b, offset + magicConstant.Length + 22);

            // Chunk numbers are 0-based, so any header with TotalChunks 0 is rejected.
            if (v.ChunkNumber >= v.TotalChunks)
			{
				return null;
			}

			if (v.ChunkSize > v.TotalFileSize)
			{
				return null;
			}

			return v;
		}

		/// <summary>
		/// Throws rather than returning, so a buffer that is too short is never partly written.
		/// </summary>
		public void ToByteArray(byte[] b, int offset)
		{
			if (offset + SplitFileHeader.HeaderSize > b.Length)
			{
				throw new InvalidOperationException("SplitFileHeader destination array is not large enough.");
			}

            for (int i = 0; i < magicConstant.Length; i++)
            {
                b[offset + i] = magicConstant[i];
            }

            Array.Copy(BitConverter.GetBytes(this.FileSetId), 0, b, offset + magicConstant.Length, 8);
            Array.Copy(BitConverter.GetBytes(this.TotalFileSize), 0, b, offset + magicConstant.Length + 8, 8);
            Array.Copy(BitConverter.GetBytes(this.ChunkSize), 0, b, offset + magicConstant.Length + 16, 4);
            Array.Copy(BitConverter.GetBytes(this.ChunkNumber), 0, b, offset + magicConstant.Length + 20, 2);
            Array.Copy(BitConverter.GetBytes(this.TotalChunks), 0, b, offset + magicConstant.Length + 22, 2);
            // The CRC must be computed last, after the magic and every field are in place.
            Array.Copy(BitConverter.GetBytes(Crc64.Calculate(b, offset, 32)), 0, b, offset + 32, 8);            
		}

	}
}
