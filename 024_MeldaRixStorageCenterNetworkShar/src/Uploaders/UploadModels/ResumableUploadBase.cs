using System;
using System.IO;
using System.Text;
using MeldaRix.Libraries.Common.Extensions;
using StorageCenter.EncryptionLibrary.Extensions;
using static StorageCenter.Libraries.Encryption;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
/// Shared state and status-file handling for every upload kind. Each upload lives in its own temp
/// directory, derived from UploadId, and its status is kept in info.txt there.
/// </summary>
public abstract class ResumableUploadBase
{
    /// <summary>
    ///     This lock is here to help avoid read / write concurrency issues.
    ///     Reading / writing status files, etc.
    /// </summary>
    private static readonly object FileSystemLock = new();

    private string _tempdir = string.Empty;

    /// <summary>
    /// The default id is "rsu-" plus 32 hex digits, which always passes the single-segment check.
    /// </summary>
    protected ResumableUploadBase() : this("rsu-" + Guid.NewGuid().ToString("n"))
    {
    }

    /// <summary>
    /// The id becomes part of a directory path, so separators, "." and ".." are rejected before
    /// anything touches disk. LoadStatusFile runs from this constructor, so derived constructor
    /// bodies run after the load and must not reset loaded fields.
    /// </summary>
    protected ResumableUploadBase(string id)
    {
        if (!IsSinglePathSegment(id))
            throw new ArgumentException("The upload id must be a single file name component.", nameof(id));

        UploadId = id;
        LoadStatusFile();
    }

    private static bool IsSinglePathSegment(string id)
    {
        if (string.IsNullOrEmpty(id))
            return true;

        return id != "." && id != ".."
                         && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                         && id.IndexOfAny(new[] { '/', '\\', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0;
    }

    public abstract void LoadStatusFile();

    /// <summary>
    /// Returns an empty string when info.txt does not exist. With verifyMD5, the text after the
    /// last pipe is the stored hash of everything before it. A mismatch throws rather than handing
    /// back corrupt fields. The returned string still ends with the hash field.
    /// </summary>
    protected string LoadFromDisk(bool verifyMD5 = false)
    {
        var cs = ConfigurationWrapper.GetTempDir(UploadId) + "info.txt";
        var toDecode = "";

        if (File.Exists(cs))
            lock (FileSystemLock)
            {
                using (var file = new FileStream(cs, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var buffer = new byte[file.Length];
                    file.Read(buffer, 0, (int)file.Length);
                    toDecode = Encoding.UTF8.GetString(buffer);
                }
            }

        // verify the hash
        if (verifyMD5 && !toDecode.IsNullOrEmpty())
        {
            var expectedHash = toDecode.Substring(toDecode.LastIndexOf('|') + 1);
            var md5 = Wrapper.CreateMD5Object();
            var actualHash = md5.GetMd5Sum(toDecode.Substring(0, toDecode.LastIndexOf('|')));
            if (actualHash != expectedHash)
                throw new ApplicationException(string.Format(
                    "Status file hash check verification failed; expected '{0}' but calculated '{1}'.", expectedHash,
                    actualHash));
        }

        return toDecode;
    }

    protected void PersistToDisk(string fileContents, bool calculateMD5 = false)
    {
        // FileMode.Create below truncates the file, so every save replaces the whole status file.
        var cs = ConfigurationWrapper.GetTempDir(UploadId) + "info.txt";

        // add hash of file so we can detect corruption...
        if (calculateMD5)
        {
            var md5 = Wrapper.CreateMD5Object();
            var hash = md5.GetMd5Sum(fileContents);

            // The hash becomes the final pipe field, which is exactly what LoadFromDisk splits off
            // and verifies.
            fileContents = string.Format("{0}|{1}", fileContents, hash);
        }


        var dirToCreate = Path.GetDirectoryName(cs);
        // The per-upload directory is created on the first save.
        if (!Directory.Exists(dirToCreate)) Directory.CreateDirectory(dirToCreate);

        lock (FileSystemLock)
        {
            using (var file = new FileStream(cs, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var buffer = Encoding.UTF8.GetBytes(fileContents);
                file.Write(buffer, 0, buffer.Length);
            }
        }
    }

    /// <summary>
    ///     The unique id assigned to this upload
    /// </summary>
    public string UploadId { get; private set; }

    /// <summary>
    ///     This is the working folder for the temp files that make up this upload.
    /// </summary>
    public string TempDir
    {
        get
        {
            // An explicitly set TempDir wins; null or empty falls back to the configured
            // per-upload directory.
            return _tempdir.IsNullOrEmpty()
                ? ConfigurationWrapper.GetTempDir(UploadId)
                : _tempdir;
        }
        set { _tempdir = value; }
    }

    public string Filename { get; set; }

    public long FileSize { get; set; }

    public long BytesReceivedSoFar { get; set; }

    public string FileHash { get; set; }

    public string BatchId { get; set; }

    public string LogUpdatesBaseUrl { get; set; }

    /// <summary>
    ///     True if the upload is streaming encrypted bytes.
    /// </summary>
    public bool StreamEncrypt { get; set; }

    public string NewFileName { get; set; }

    /// <summary>
    ///     True to persist the uploaded bytes one file per chunk. False for one file per whole upload, provided chunk
    ///     persistence is enabled.
    /// </summary>
    public bool ChunkedFile { get; set; }

    public int ChunkCount { get; set; }

    public ulong ChunkFileSetId { get; set; }

    /// <summary>
    ///     The file size of the last chunk. It's necessary for calculating md5 of the whole file from md5 of each chunk.
    /// </summary>
    public long LastChunkSize { get; set; }

    // DEPRECATED
    [Obsolete("Unzip on upload is deprecated")]
    public static bool UnZip => false;

    public string Tool { get; set; }

    public string UserId { get; set; }

    public string ParentId { get; set; }

    /// <summary>
    /// -1 is the FileSize that LoadStatusFile sets when no status file was found.
    /// </summary>
    public bool IsValid => FileSize != -1;
}
