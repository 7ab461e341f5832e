using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Keeps file names and paths inside a chosen folder.
/// </summary>
public static class PathContainment
{
	private static readonly char[] SegmentSeparators = { '\\', '/', ':' };

	/// <summary>
	/// A single file or folder name: not blank, not "." or "..", and with no separator, drive colon or character
	/// that a file name cannot hold.
	/// </summary>
	public static bool IsSafeFileNameSegment(string? segment)
	{
		if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")
		{
			return false;
		}

		return segment!.IndexOfAny(SegmentSeparators) < 0 && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
	}

	/// <summary>
	/// The full path of path when it is root or lies below it; otherwise UnauthorizedAccessException. Names are
	/// compared without case on Windows.
	/// </summary>
	public static string EnsureWithinRoot(string root, string path)
	{
		if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
		{
			throw new UnauthorizedAccessException("The path is outside the permitted folder.");
		}

		var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		var fullPath = Path.GetFullPath(path);
		var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		if (!string.Equals(fullPath, fullRoot, comparison) &&
			!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparison))
		{
			throw new UnauthorizedAccessException("The path is outside the permitted folder.");
		}

		return fullPath;
	}
}
