/*
 * Describes a cached file about to be sent in a download. It is built either from a bare path and
 * size, or from a CachedFile. In the CachedFile case, a multipart key marks the file as chunked
 * and lowers the reported size by 40 bytes.
 */
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.SplitFile;
using System;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.Download;

/// <summary>
/// Represents a cached file download
/// </summary>
public class CachedFileDownload
{
    public string Bucket { get; private set; }
    public string Key { get; set; }
    public string FilePath { get; private set; }
    public bool IsEncrypted { get; private set; }
    public bool IsChunkedFile { get; private set; }
    private readonly long _fileSize;
    public long FileSize => this._fileSize;

    /// <summary>
    /// Bucket, Key, IsEncrypted and IsChunkedFile keep their defaults here, so the file counts as
    /// unencrypted and not chunked.
    /// </summary>
    public CachedFileDownload(string filePath, long size)
    {
        FilePath = filePath;
        _fileSize = size;
    }

    public CachedFileDownload(CachedFile file)
    {
        // A key is required because Key and the chunked check both depend on it; a key that fails
        // IsNullOrEmpty throws ArgumentException naming the file parameter.
        if (file.Key.IsNullOrEmpty())
        {
            throw new ArgumentException("The file does not have a Key assigned!", "file");
        }
        Bucket = file.Bucket;
        Key = file.Key;
        FilePath = file.FilePath;
        IsEncrypted = file.IsEncrypted;
        IsChunkedFile = SplitFileName.IsMultiPartFilename(file.Key);
        // A chunked file stored as 1040 bytes reports FileSize 1000; any other file keeps its
        // stored size.
        _fileSize = this.IsChunkedFile ? (file.FileSize - 40L) : file.FileSize;
    }
}
