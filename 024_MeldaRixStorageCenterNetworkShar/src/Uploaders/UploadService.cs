/*
 * Stores uploaded files. UploadFiles runs one request through up to three stages in order: form
 * files written into the target folder, an empty placeholder in a per-upload temp folder, and a
 * raw request body. It adds up the files each stage handled, and a FileAlreadyExistsException from
 * any stage turns the whole call into a FileAlreadyExists result. OverwriteWithUploadedFile
 * separately copies an already received local file onto its destination. Existence checks, copies,
 * writes and deletes on target paths run inside _authService.RunImpersonated, and a target locked
 * by the current Windows user is unlocked through _cicoService for the write and locked again
 * afterwards.
 */
using FileAlreadyExistsException = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.FileAlreadyExistsException;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

using System.Collections;
using System.IO;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;

public class UploadService : IUploadService
{
    private readonly ILogger<UploadService> _logger = new SzcLogger<UploadService>();
    private readonly ICicoService _cicoService;
    private readonly IAuthService _authService;

    /// <summary>
    /// Falls back to a new AuthService when none is supplied.
    /// </summary>
    public UploadService(ICicoService cicoService)
        : this(cicoService, new AuthService())
    {
    }

    /// <summary>
    /// Both services are required; a null argument throws at construction rather than at first use.
    /// </summary>
    public UploadService(ICicoService cicoService, IAuthService authService)
    {
        _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
    }

    /// <summary>
    /// Only stages that run add to the count: no form files, ZeroByte false and Raw false give
    /// Success with FileCount 0. Exceptions other than FileAlreadyExistsException reach the caller.
    /// </summary>
    public UploadResult UploadFiles(UploadRequest uploadRequest)
    {
        try
        {
            var uploadParams = uploadRequest.UploadParams;
            // Maps each written path to its sanitized name; the form-file and zero-byte stages
            // share it, and its size drives temp file naming in ProcessZeroByteFile.
            var files = new Hashtable();
            var itemsUploaded = new List<ItemUpload>();
            var fileCount = 0;

            // Form files run first, so their entries in files shift the number given to the
            // zero-byte placeholder below.
            fileCount += ProcessFileControls(uploadRequest.FileControls, uploadParams.UploadId, files, itemsUploaded, uploadRequest.TargetPath, uploadParams.Overwrite);

            if (uploadParams.ZeroByte)
            {
                _logger.LogDebug("Calling ProcessZeroByteFile()");
                fileCount += ProcessZeroByteFile(uploadParams.FileName, uploadParams.UploadId, files);
            }

            if (uploadParams.Raw)
            {
                // This stage adds to itemsUploaded but not to files.
                fileCount += ProcessRawPostedFile(uploadParams.FileName, itemsUploaded, uploadRequest.TotalBytes, uploadRequest.TargetPath, uploadRequest.InputStream, uploadParams.Overwrite);
            }

            return new UploadResult(UploadStatus.Success) {
                FileCount = fileCount,
                ItemsUploaded = itemsUploaded,
                Files = files,
            };
        }
        catch (FileAlreadyExistsException)
        {
            // Files written by earlier stages stay on disk; only their counts and lists are
            // dropped from the result.
            return new UploadResult(UploadStatus.FileAlreadyExists);
        }
    }

    /// <summary>
    /// Copies a fully received local file onto its destination, deletes the local file, and returns
    /// the name actually used. Lock handling always targets finalFilePath.
    /// </summary>
    public async Task<string> OverwriteWithUploadedFile(
        string fileName,
        ResumableUploadBase job,
        string localFile,
        string targetPath,
        string finalFilePath)
    {
        // When this option is set, a copy onto an existing file that fails with an IOException is
        // retried under a " - Copy (n)" name instead of failing.
        var renameFileOnUploadConflict = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.NetworkShareConnectorOptions>().RenameFileOnUploadConflict;
        // The fileName argument is replaced by the job's file name before use.
        fileName = job.Filename;
        // Read before impersonation starts; null means no lock and skips the unlock step.
        var fileLockedInfo = await _cicoService.GetLockedFileInfo(finalFilePath);
        var fileUnlockedForUpload = false;

        try
        {
            await _authService.RunImpersonated(async () => {
                // Only a lock whose UserName matches the Windows identity current inside the
                // delegate is released.
                if (fileLockedInfo != null && fileLockedInfo.UserName == WindowsIdentity.GetCurrent().Name)
                {
                    if (await _cicoService.UnlockFile(finalFilePath, true))
                    {
                        // Recording success lets the finally block re-lock even if the copy
                        // throws.
                        fileUnlockedForUpload = true;
                    }
                }

                if (renameFileOnUploadConflict)
                {
                    var copied = false;

                    do
                    {
                        // Checked before the copy so the exception filter can tell a clash with an
                        // existing file from other IO failures.
                        var targetExisted = File.Exists(targetPath + fileName);
                        try
                        {
                            // Copies with overwrite. On an IOException against an existing file the
                            // loop retries with the next unused name; other failures propagate.
                            File.Copy(localFile, targetPath + fileName, true);
                            copied = true;
                        }
                        catch (IOException) when (targetExisted)
                        {
                            copied = false;
                        }

                        if (!copied)
                        {
                            // Example: 'report.docx' becomes 'report - Copy (1).docx', or the
                            // first higher number not present in targetPath.
                            fileName = GetUnusedFileName(fileName, targetPath);
                        }
                    }
                    while (!copied);
                }
                else
                {
                    // Without the option the copy overwrites finalFilePath directly and any
                    // failure propagates.
                    File.Copy(localFile, finalFilePath, true);
                }
            });
        }
        finally
        {
            // Runs even when the copy throws, restoring the lock with the user id read before
            // unlocking.
            if (fileUnlockedForUpload)
            {
                await _cicoService.LockFile(finalFilePath, fileLockedInfo.UserId, true);
            }
        }

        // Reached only after a successful copy; a failure propagates first and leaves the local
        // file in place.
        _authService.RunImpersonated(() => {
            File.Delete(localFile);
        });

        return fileName;
    }

    /// <summary>
    /// Processes controls one at a time in enumeration order, blocking on each with ExecuteSync and
    /// summing the 0 or 1 each returns; the first exception stops the rest.
    /// </summary>
    private int ProcessFileControls(IEnumerable<InputFile> fileControls, string uploadId,
        Hashtable files, ICollection<ItemUpload> itemsUploaded, string targetPath, bool overwrite)
    {
        return fileControls.Sum(fileControl => {
            return ProcessFileControl(fileControl, uploadId, files, itemsUploaded, targetPath, overwrite)
                .ExecuteSync();
        });
    }

    private async Task<int> ProcessFileControl(InputFile fileControl, string uploadId,
        Hashtable files, ICollection<ItemUpload> itemsUploaded, string targetPath, bool overwrite)
    {
        if (!fileControl.HasFile)
        {
            return 0;
        }

        // Empty files never reach targetPath; they become placeholders in the upload's temp
        // folder.
        if (fileControl.ContentLength == 0)
        {
            return ProcessZeroByteFile(fileControl.FileName, uploadId, files);
        }

        _logger.LogDebug($"upload.aspx.cs :: fileControl :: FileName={fileControl.FileName}, MeldaRixFileId={fileControl.MeldaRixFileId}, " +
                         $"ContentLength={fileControl.ContentLength}, FileHash={fileControl.FinalHash}, IsEncrypted={fileControl.IsEncrypted}");

        var filename = MeldaRix.Libraries.StorageCenter.Utils.SanitizeFilename(fileControl.FileName);

        // targetPath is joined by plain concatenation, so it needs a trailing separator; the
        // assert then checks the result stays inside targetPath.
        var finalFilePath = targetPath + filename;
        FileUtility.AssertPathWithinRoot(targetPath, finalFilePath);

        // Read before copying, so FileContent must support Length; this is the size reported in
        // the ItemUpload.
        var fileSize = fileControl.FileContent.Length;

        var fileAlreadyExists = _authService.RunImpersonated(() => {
            return File.Exists(finalFilePath);
        });

        // An existing file with overwrite off stops the whole request; the stream is closed here
        // because this throw sits outside the try that closes it otherwise.
        if (fileAlreadyExists && !overwrite)
        {
            fileControl.FileContent.Close();
            throw new FileAlreadyExistsException();
        }

        try
        {
            var fileUnlockedForUpload = false;

            LockedFileInfo fileLockedInfo = null;

            try
            {
                // The old file is deleted so the chunked writes, which open without truncating,
                // start from an empty file instead of leaving a longer old tail.
                if (fileAlreadyExists)
                {
                    fileLockedInfo = await _cicoService.GetLockedFileInfo(finalFilePath);

                    await _authService.RunImpersonated(async () => {
                        fileUnlockedForUpload = await UnlockFile(fileLockedInfo, finalFilePath);

                        File.Delete(finalFilePath);
                    });
                }

                // Copies in 32 KB chunks: 70,000 bytes take reads of 32,768, 32,768 and 4,464,
                // after which TempPos equals Length and the loop ends.
                const int bufferSize = 32768;

                byte[] buffer = new byte[bufferSize];
                long TempPos = 0;
                int read;

                var fileCopied = false;

                // A zero read before Length is reached sets fileCopied, so a short stream cannot
                // loop forever; that last pass writes nothing.
                while (!fileCopied && fileControl.FileContent.Length > TempPos)
                {
                    read = fileControl.FileContent.Read(buffer, 0, buffer.Length);

                    if (read <= 0)
                    {
                        fileCopied = true;
                    }

                    // Each chunk reopens the target and writes at TempPos, one impersonated call
                    // per chunk.
                    _authService.RunImpersonated(() => {
                        WriteToFile(buffer, TempPos, read, finalFilePath);
                    });

                    TempPos += read;
                    // Keeps the source position equal to the bytes counted.
                    fileControl.FileContent.Seek(TempPos, SeekOrigin.Begin);
                }

                fileControl.FileContent.Close();
            }
            finally
            {
                // Re-locks for the original owner whether or not the copy succeeded.
                if (fileUnlockedForUpload)
                {
                    await _cicoService.LockFile(finalFilePath, fileLockedInfo?.UserId, true);
                }
            }

            var fileId = FileUtility.GetFileId(finalFilePath);

            var itemUpload = new ItemUpload(filename, fileSize, finalFilePath, fileControl.FinalHash, fileId, string.Empty);
            itemsUploaded.Add(itemUpload);
            // Hashtable.Add throws ArgumentException on a path already present, such as two
            // controls whose names sanitize alike; the catch logs and rethrows it.
            files.Add(finalFilePath, filename);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ProcessFileControl :: Exception thrown");
            // Closes the source on any failure after the existence check, then rethrows with the
            // original stack.
            fileControl.FileContent.Close();
            throw;
        }

        return 1;
    }

    /// <summary>
    /// Creates an empty placeholder under TempDir in 'ul-' plus uploadId and records temp path to
    /// sanitized name; nothing goes to the target folder, no impersonation is used, and it always
    /// returns 1.
    /// </summary>
    private static int ProcessZeroByteFile(string filename, string uploadId, Hashtable files)
    {
        filename = MeldaRix.Libraries.StorageCenter.Utils.SanitizeFilename(filename);

        // uploadId is joined unsanitized, and the assert checks the folder stays under TempDir.
        string path = Configuration.TempDir + "ul-" + uploadId + Path.DirectorySeparatorChar;
        FileUtility.AssertPathWithinRoot(Configuration.TempDir, path);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // With two entries already in files and 'notes.txt' the placeholder is 'file2.txt'.
        var tempFilename = "file" + files.Keys.Count + Path.GetExtension(filename);
        FileUtility.AssertPathWithinRoot(path, path + tempFilename);

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // FileMode.Create truncates any same-named file already there.
        var fw = new FileStream(path + tempFilename, FileMode.Create,
                                FileAccess.ReadWrite);

        // no data - just leave an empty file here.
        fw.Close();

        files.Add(path + tempFilename, filename);
        return 1;
    }

    /// <summary>
    /// Reads the whole request body into memory and writes it to targetPath under the sanitized
    /// name; totalBytes sets both the buffer size and the reported size.
    /// </summary>
    private int ProcessRawPostedFile(string filename, ICollection<ItemUpload> itemsUploaded, int totalBytes, string targetPath, Stream inputStream, bool overwrite)
    {
        filename = MeldaRix.Libraries.StorageCenter.Utils.SanitizeFilename(filename);

        _logger.LogDebug($"ProcessRawPostedFile(): Request.TotalBytes={totalBytes}");
        // A negative count makes the array allocation below throw.
        int bufferSize = totalBytes;

        var finalFilePath = targetPath + filename;
        FileUtility.AssertPathWithinRoot(targetPath, finalFilePath);

        byte[] fileData = new byte[bufferSize];

        // Starts the copy from byte 0 whatever the current position; a stream that cannot seek
        // throws here.
        inputStream.Seek(0, SeekOrigin.Begin);
        int totalRead = 0, bytesRead;
        // Read may return fewer bytes than asked, so this loops until the buffer is full or Read
        // returns 0.
        while (totalRead < bufferSize && (bytesRead = inputStream.Read(fileData, totalRead, bufferSize - totalRead)) > 0)
        {
            totalRead += bytesRead;
        }

        try
        {
            _authService.RunImpersonated(() => {
                // Writes when the file is absent or overwrite is set; otherwise it throws, and the
                // catch below logs and rethrows that exception.
                if (!File.Exists(finalFilePath) | overwrite)
                {
                    // write to file
                    var fileWriter = new FileStream(finalFilePath, FileMode.Create, FileAccess.ReadWrite);
                    fileWriter.Write(fileData, 0, bufferSize);
                    fileWriter.Close();
                }
                else
                {
                    throw new FileAlreadyExistsException();
                }
            });

            var fileId = FileUtility.GetFileId(finalFilePath);

            // Unlike form files, the raw item carries no hash.
            var itemUpload = new ItemUpload(filename, bufferSize, finalFilePath, string.Empty, fileId, string.Empty);
            itemsUploaded.Add(itemUpload);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ProcessRawPostedFile :: Exception thrown");
            throw;
        }

        return 1;
    }

    /// <summary>
    /// True only when lock info exists, its UserName equals the current Windows identity name, and
    /// the unlock succeeds; &amp;&amp; keeps _cicoService from being called otherwise.
    /// </summary>
    private async Task<bool> UnlockFile(LockedFileInfo lockedFileInfo, string finalFilePath)
    {
        var shouldUnlock = lockedFileInfo != null && lockedFileInfo.UserName == WindowsIdentity.GetCurrent().Name;

        return shouldUnlock && await _cicoService.UnlockFile(finalFilePath, true);
    }

    /// <summary>
    /// OpenOrCreate does not truncate, so this writes count bytes at tempPos over whatever is
    /// there; with count 0 it only opens or creates the file.
    /// </summary>
    private void WriteToFile(byte[] buffer, long tempPos, int count, string finalFilePath)
    {
        using var fileWriter = new FileStream(finalFilePath, FileMode.OpenOrCreate);

        if (count > 0)
        {
            fileWriter.Seek(tempPos, SeekOrigin.Begin);
            fileWriter.Write(buffer, 0, count);
        }

        fileWriter.Flush();
        fileWriter.Close();
    }

    /// <summary>
    /// Builds '{base} - Copy (n){ext}' and raises n from 1 until no file of that name exists in
    /// parentPath.
    /// </summary>
    private string GetUnusedFileName(string originalFileName, string parentPath)
    {
        var extension = string.Empty;
        var removeNumbering = string.Empty;
        uint index = 1;
        // The last dot starts the extension and stays in it: 'a.b.txt' gives base 'a.b' and
        // '.txt'; no dot leaves the extension empty.
        var finalIndex = originalFileName.LastIndexOf('.');
        if (finalIndex > -1)
        {
            removeNumbering = GetFilenameWithoutDuplicateNumbering(originalFileName.Substring(0, finalIndex));
            extension = originalFileName.Substring(finalIndex);
        }
        else
        {
            removeNumbering = GetFilenameWithoutDuplicateNumbering(originalFileName);
        }

        // Caps the base at 95 minus the extension length, never below 0; a 120-character base with
        // '.docx' keeps 90 characters before trimming.
        var maxFileNameLength = 95 - extension.Length;
        if (maxFileNameLength < 0)
        {
            maxFileNameLength = 0;
        }

        var filenameToTest = removeNumbering.Length > maxFileNameLength ? removeNumbering.Substring(0, maxFileNameLength).Trim() : removeNumbering;

        FileInfo fileWithSameName = null;
        do
        {
            // Trim handles an empty base: '.bashrc' gives '- Copy (1).bashrc'.
            originalFileName = (filenameToTest + " - Copy (" + index++ + ")" + extension).Trim();
            try
            {
                fileWithSameName = null;
                fileWithSameName = new FileInfo(parentPath + originalFileName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "GetUnusedFileName:: Exception thrown.");
            }
        }
        while (fileWithSameName.Exists);

        return originalFileName;
    }

    private string GetFilenameWithoutDuplicateNumbering(string input)
    {
        // Matches text ending in a space, optionally followed by one to three digits in
        // parentheses, such as 'report (2)'.
        var numberedDuplicateRegex = new System.Text.RegularExpressions.Regex(@"^(.*) (?:\(\d\d?\d?\))?$");

        // Null is returned unchanged.
        if (input != null)
        {
            var match = numberedDuplicateRegex.Match(input);

            if (match.Success)
            {
                return match.Groups[0].Value;
            }
        }

        return input;
    }
}
