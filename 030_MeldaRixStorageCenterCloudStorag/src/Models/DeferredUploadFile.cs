using System;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService.Models
{
	public class DeferredUploadFile
	{
		public required string FilePath { get; init; }

		/// <summary>
		/// Base path of the file location
		/// This is used for compressing/encrypting the source file.
		/// This value is always "\\azure\"
		/// </summary>
		public required string BasePath { get; set; }
		public required string Bucket { get; set; }
		public required string ObjectKey { get; init; }
		public long FileSize { get; set; }
		public bool IsEncrypted { get; set; }

		// Return a new DeferredUploadFile object from a serialized string format.
		public static DeferredUploadFile FromString(string serializedString)
		{
			if (string.IsNullOrEmpty(serializedString))
			{
				// Null or empty input yields null rather than a record.
				return null;
			}

			// A line with fewer than four fields throws IndexOutOfRangeException on split[3],
			// which is turned into a null result.
			try
			{
				// Fields are read by position as filepath|objectkey|lastmodifiedticks|bucketname;
				// the ticks field is skipped, and FileSize stays 0.
				var split = serializedString.Split('|');  // filepath|objectkey|lastmodifiedticks|bucketname
				return new DeferredUploadFile
				{
					FilePath = split[0],
					BasePath = @"\\azure\",
					Bucket = split[3],
					ObjectKey = split[1],
					IsEncrypted = true,
				};
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
