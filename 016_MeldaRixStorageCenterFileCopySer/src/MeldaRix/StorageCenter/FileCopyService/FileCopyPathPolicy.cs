/*
 * Stages incoming data in a fixed-name temporary file under a temp directory, then copies it into
 * a bucket folder under the persistent storage directory. The expected order is
 * CreateTemporaryFile, write the data, then CopyToDestination. CopyToDestination deletes the
 * temporary file whether or not the copy succeeds.
 */
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.StorageCenter.PathSelection;

namespace MeldaRix.StorageCenter.FileCopyService;

internal static class FileCopyPathPolicy
{
    private const string TemporaryFileName = "payload.tmp";

    /// <summary>
    /// Takes the last segment that is neither empty nor "s3". For "\\s3\\photos\\" the segments are
    /// "", "s3", "photos" and "", so the bucket is "photos". If no segment qualifies, the whole
    /// base path is validated as the bucket.
    /// </summary>
    internal static string GetBucket(string? basePath)
    {
        var bucket = basePath;
        if (basePath is not null)
            foreach (var part in basePath.Split('\\'))
                if (part != "" && part != "s3")
                    bucket = part;
        if (string.IsNullOrEmpty(bucket) || !MeldaRix.StorageCenter.Common.Security.PathContainment.IsSafeFileNameSegment(bucket) || SFPathUtils.ContainsTraversalCharacters(bucket))
            throw new InvalidPathException("basePath");
        return bucket;
    }

    internal static string GetTemporaryFilePath(string tempPath)
    {
        return MeldaRix.StorageCenter.Common.Security.PathContainment.EnsureWithinRoot(tempPath, Path.Combine(tempPath, TemporaryFileName));
    }

    internal static FileStream CreateTemporaryFile(string tempPath)
    {
        // CreateNew throws if payload.tmp already exists, so a leftover file blocks the next copy
        // until it is deleted.
        return new FileStream(GetTemporaryFilePath(tempPath), FileMode.CreateNew);
    }

    internal static void DeleteTemporaryFile(string tempPath)
    {
        var path = GetTemporaryFilePath(tempPath);

        try
        {
            // File.Delete ignores a missing file but throws if the directory is gone, and that
            // case is swallowed.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    internal static string GetDestinationPath(string storageLocation, string bucket, string sfFilePath, string extension)
    {
        if (!MeldaRix.StorageCenter.Common.Security.PathContainment.IsSafeFileNameSegment(bucket) || SFPathUtils.ContainsTraversalCharacters(bucket))
            throw new InvalidPathException("bucket");
        if (string.IsNullOrEmpty(sfFilePath) ||
            sfFilePath.EndsWith("\\", StringComparison.Ordinal) ||
            sfFilePath.EndsWith("/", StringComparison.Ordinal))
            throw new InvalidPathException("sfFilePath");

        var parentDir = Path.Combine(storageLocation, PathSelector.PersistentStorageDirName);
        var destinationParentDir = Path.Combine(parentDir, bucket);

        var fileName = SFPathUtils.MakeLocalCacheFilenameForSFFilePath(bucket, sfFilePath);
        if (string.IsNullOrEmpty(Path.GetFileName(fileName)))
            throw new InvalidPathException("sfFilePath");

        // The extension is appended after combining, and EnsureWithinRoot then checks the result
        // against the bucket directory.
        var fileNameDisk = Path.Combine(parentDir, fileName) + extension;
        return MeldaRix.StorageCenter.Common.Security.PathContainment.EnsureWithinRoot(destinationParentDir, fileNameDisk);
    }

    internal static void CopyToDestination(string storageLocation, string bucket, string sfFilePath, string extension, string tempPath)
    {
        try
        {
            var fileNameDisk = GetDestinationPath(storageLocation, bucket, sfFilePath, extension);
            var directoryPath = Path.GetDirectoryName(fileNameDisk) ?? throw new InvalidPathException("sfFilePath");
            if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(directoryPath);

            fileNameDisk = GetDestinationPath(storageLocation, bucket, sfFilePath, extension);
            // The true argument overwrites an existing destination file.
            File.Copy(GetTemporaryFilePath(tempPath), fileNameDisk, true);
        }
        finally
        {
            // Runs even when path validation or the copy throws.
            DeleteTemporaryFile(tempPath);
        }
    }
}
