/*
 * Helpers for storage paths that use "\" and keys that use "/": splitting off and replacing file
 * names, detecting traversal text, stripping base paths and provider names, and mapping keys or
 * paths to local cache file names. The cache mapping strips encryption suffixes, normalises
 * separators, rejects traversal text and rewrites file names to letters and digits, so the same
 * key always maps to the same local file. Several methods index into their input without a null
 * check.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using MeldaRix.Libraries.Exceptions;

namespace MeldaRix.Libraries.StorageCenter.PathSelection
{
	public static class SFPathUtils
	{
		/// <summary>
		/// Prefixes are matched case-insensitively at the start of a base path by StripBasePath and
		/// IsSupportedBasepath.
		/// </summary>
		private static readonly List<string> supportedBasePaths = new List<string>() { @"\\s3\", @"\\azure\" };
		private static readonly List<string> storageProviders = new List<string>() { "s3", "azure" };
		private static string s3Provider = "s3";

		/// <summary>
		/// Null or empty input counts as free of traversal text.
		/// </summary>
		public static bool ContainsTraversalCharacters(string input)
		{
			return !String.IsNullOrEmpty(input) && (input.Contains("..") || input.Contains("~"));
		}

		/// <summary>
		/// Stricter than ContainsTraversalCharacters: also rejects any "/" or "\", so the input
		/// must be a single path segment.
		/// </summary>
		public static bool ContainsTraversalOrSeparatorCharacters(string input)
		{
			return !String.IsNullOrEmpty(input) && (input.Contains("..") || input.Contains("~") || input.Contains("/") || input.Contains("\\"));
		}

		public static string GetFileNameFromSFPath(string filePath)
		{
			var index = filePath.LastIndexOf(PathSelector.SFPathSeparatorChar);
			if (index < 0)
			{
				return filePath;
			}

			return filePath.Substring(index + 1);
		}

		public static string GetFileNameFromKey(string key)
		{
			var index = key.LastIndexOf(PathSelector.FileKeySeparatorChar);
			if (index < 0)
			{
				return key;
			}

			return key.Substring(index + 1);
		}

		public static string GetSFFilePathWithoutFileName(string filePath)
		{
			var index = filePath.LastIndexOf(PathSelector.SFPathSeparatorChar);
			if (index < 0)
			{
				return String.Empty;
			}

			return filePath.Substring(0, index);
		}

		public static string ReplaceFileNameInSFPath(string filePath, string fileNameNewValue)
		{
			return replaceFileName(filePath, fileNameNewValue, PathSelector.SFPathSeparatorChar);
		}

		public static string ReplaceFileNameInKey(string key, string fileNameNewValue)
		{
			return replaceFileName(key, fileNameNewValue, PathSelector.FileKeySeparatorChar);
		}

		/// <summary>
		/// Any "/" makes the input a key; otherwise it is treated as a backslash path.
		/// </summary>
		public static string ReplaceFileName(string pathOrKey, string fileNameNewValue)
		{
			if (pathOrKey.IndexOf(PathSelector.FileKeySeparatorChar) >= 0)
			{
				return ReplaceFileNameInKey(pathOrKey, fileNameNewValue);
			}
			else
			{
				return ReplaceFileNameInSFPath(pathOrKey, fileNameNewValue);
			}
		}

		/// <summary>
		/// Path.Combine uses the host separator, so on hosts where it is not "\" the result is
		/// rewritten to backslashes.
		/// </summary>
		public static string CombineSFPath(params string[] parts)
		{
			var combined = Path.Combine(parts);
			if (Path.DirectorySeparatorChar != PathSelector.SFPathSeparatorChar)
			{
				combined = combined.Replace(Path.DirectorySeparatorChar, PathSelector.SFPathSeparatorChar);
			}
			
			return combined;
		}

		/// <summary>
		/// Keeps only the first and last segments: "acc/ab/cd/file" gives "acc/file", matching what
		/// MakeKeyEncrPart builds; a key without "/" is returned unchanged.
		/// </summary>
		public static string GetEncrPartFromKey(string key)
		{
			var encrPart = key;
			var index = key.IndexOf(PathSelector.FileKeySeparatorChar);
			if (index >= 0)
			{
				encrPart = key.Substring(0, index) + PathSelector.FileKeySeparatorChar + GetFileNameFromKey(key);
			}
			
			return encrPart;
		}
		
		public static string MakeKeyEncrPart(string accountId, string fileName)
		{
			return accountId + PathSelector.FileKeySeparatorChar + fileName;
		}

		/// <summary>
		/// Throws InvalidPathException for traversal text in the bucket or key; backslashes are
		/// turned into slashes before the key check so both forms are checked.
		/// </summary>
		public static string MakeLocalCacheFilenameForKey(string bucket, string key)
		{
			if (ContainsTraversalCharacters(bucket))
			{
				throw new InvalidPathException("bucket");
			}

			key = removeEcnryptionExtension(key);

			key = key.Replace(PathSelector.SFPathSeparatorChar, PathSelector.FileKeySeparatorChar);
			if (ContainsTraversalCharacters(key))
			{
				throw new InvalidPathException("key");
			}

            // A key longer than 40 characters whose first segment is exactly 36 characters keeps
            // its directory structure; any other key is flattened by getHierarchyName.
            if (key.Length > 40 && key[36] == PathSelector.FileKeySeparatorChar) 
            {
                // Typical API-generated file key: keep its directory part and
                // use a safe form of the file name below the bucket.
                var path = key.Replace(PathSelector.FileKeySeparatorChar, PathSelector.SFPathSeparatorChar);
                var directoryPath = GetSFFilePathWithoutFileName(path);
                var fileName = makeSafeName(GetFileNameFromSFPath(path));
                // A file name made only of unsafe characters trims to empty and is refused, as is
                // a directory that Path.IsPathRooted reports as rooted, so the result cannot leave
                // the bucket folder.
                if (String.IsNullOrEmpty(fileName) || Path.IsPathRooted(directoryPath))
                {
                    throw new InvalidPathException("key");
                }
                return Path.Combine(bucket, directoryPath, fileName);
            }

			// Example: key "abcdefghij.txt" becomes "abcdefghij_txt" under folder "abcdefghij",
			// giving bucket/abcdefghij/abcdefghij_txt with host separators.
			return bucket + Path.DirectorySeparatorChar + getHierarchyName(key);
		}

		/// <summary>
		/// Without a bucket every key keeps its directory part; only the last segment is made safe,
		/// and the result uses host separators.
		/// </summary>
		public static string MakeLocalCacheFilenameForKey(string key)
		{
			key = removeEcnryptionExtension(key);

			key = key.Replace(PathSelector.SFPathSeparatorChar, PathSelector.FileKeySeparatorChar);
			if (ContainsTraversalCharacters(key))
			{
				throw new InvalidPathException("key");
			}

			var path = key.Replace(PathSelector.FileKeySeparatorChar, PathSelector.SFPathSeparatorChar);
				
			var directoryPath = GetSFFilePathWithoutFileName(path);
			var fileName = makeSafeName(GetFileNameFromSFPath(path));
			return Path.Combine(directoryPath.Replace(PathSelector.SFPathSeparatorChar, Path.DirectorySeparatorChar), fileName);
		}

		public static string MakeLocalCacheFilenameForSFFilePath(string bucket, string filePath)
		{
			return MakeLocalCacheFilenameForKey(bucket, PathSelector.ConvertSFFilePathToKey(filePath));
		}

		public static string MakeLocalCacheFilenameForSFFilePath(string filePath)
		{
			return MakeLocalCacheFilenameForKey(PathSelector.ConvertSFFilePathToKey(filePath));
		}

		private static string replaceFileName(string key, string fileName, char separator)
		{
			string newKey = fileName;

			var index = key.LastIndexOf(separator);
			if (index >= 0)
			{
				newKey = key.Substring(0, index + 1) + fileName;
			}

			return newKey;
		}

		/// <summary>
		/// Keeps only ASCII letters and digits, turns every other character into "_" and trims
		/// leading and trailing "_": "_ab.c-d_" becomes "ab_c_d".
		/// </summary>
		private static string makeSafeName(string key)
		{
			var keyChars = key.ToCharArray();
			for (var i = 0; i < keyChars.Length; i++)
			{
				if (keyChars[i] > 0x20 && keyChars[i] < 0x80 && char.IsLetterOrDigit(keyChars[i]))
				{
					continue;
				}

				keyChars[i] = '_';
			}

			return new String(keyChars).Trim('_');
		}

		/// <summary>
		/// Uses the first 10 characters of the safe name as a folder; names shorter than 10 go
		/// under "unknown", so "a.b" becomes "unknown" + separator + "a_b".
		/// </summary>
		private static string getHierarchyName(string key)
		{
			var safeName = makeSafeName(key);
			
			return (safeName.Length < 10 ? "unknown" : safeName.Substring(0, 10))
                + Path.DirectorySeparatorChar + safeName;
		}
		
		/// <summary>
		/// The match ignores case but the original casing of the remaining text is kept; ".encrypt"
		/// elsewhere in the key, not at its end, leaves the key unchanged.
		/// </summary>
		private static string removeEcnryptionExtension(string key)
		{
			var keyLower = key.ToLower();
			var newKey = key;
			if (keyLower.Contains(".encrypt"))
			{
				if (keyLower.EndsWith(".encrypt2"))
				{
                    // remove 9 characters
					newKey = key.Substring(0, key.Length - ".encrypt2".Length); 
				}
				else if (keyLower.EndsWith(".encrypt"))
				{
                    // remove 8 characters
					newKey = key.Substring(0, key.Length - ".encrypt".Length);
				}
			}

			return newKey;
		}

		/// <summary>
		/// Returns the text after the first matching prefix, an empty string when no prefix
		/// matches, and throws InvalidPathException if the remainder contains traversal text.
		/// </summary>
		public static string StripBasePath(string basePathStr)
		{
			var found = supportedBasePaths.Where(bp => basePathStr.StartsWith(bp, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            
			if (string.IsNullOrEmpty(found))
			{
				return string.Empty;
			}

			var path = basePathStr.Substring(found.Length);

			if (ContainsTraversalCharacters(path))
			{
				throw new InvalidPathException("basePathStr");
			}
			
			return path;
		}

		public static bool IsSupportedBasepath(string basePathStr)
		{
			return supportedBasePaths.Any(bp => basePathStr.StartsWith(bp, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Providers are tried in list order and matched anywhere in the path, ignoring case; the
		/// result is everything after the first occurrence of the first provider found.
		/// </summary>
		public static string StripStorageProvider(string filePath)
		{
			string found = storageProviders.Where(bp => filePath.IndexOf(bp, StringComparison.OrdinalIgnoreCase) != -1).FirstOrDefault();
			if (!string.IsNullOrEmpty(found))
			{
				return filePath.Substring(filePath.IndexOf(found, StringComparison.OrdinalIgnoreCase) + found.Length);
			}
			else
			{
				return filePath.Substring(filePath.IndexOf(s3Provider) + s3Provider.Length);
			}
		}
	}
}
