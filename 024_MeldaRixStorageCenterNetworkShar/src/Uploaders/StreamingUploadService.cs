/*
 * Handles one request of a chunked upload into a network-share folder and, on the finishing
 * request, places the assembled file there. UploadFiles runs the steps in a fixed order: it
 * resolves and validates the job and its paths, ensures the per-upload temp folder exists, then
 * checks the chunk and appends it. When Finish is set, it also verifies the whole-file hash and
 * moves or overwrites the file into place. Progress is kept between requests in the job
 * (BytesReceivedSoFar, Index) via job.Save and in UploadList. Much of the share access runs inside
 * _authService.RunImpersonated, and failures travel as StreamingUploadException, which UploadFiles
 * converts into a result.
 */
using System.Collections;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using StorageCenter.EncryptionLibrary;
using StorageCenter.Libraries;
using Encryption = StorageCenter.Libraries.Encryption;
using Utils = StorageCenter.EncryptionLibrary.Utils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class StreamingUploadService : IStreamingUploadService
{
    private readonly IAuthService _authService;
    private readonly IUploadService _uploadService;
    private readonly IFileManager _fileManager;
    private readonly ILogger<StreamingUploadService> _logger;
        
    // This constructor is required for test mocking, do not remove.
    public StreamingUploadService(ICicoService cicoService)
        : this(new AuthService(), new UploadService(cicoService), new FileManager(), new SzcLogger<StreamingUploadService>()) {}

    /// <summary>
    /// Every dependency is required; a null one throws ArgumentNullException before any field is
    /// set.
    /// </summary>
    public StreamingUploadService(IAuthService authService, IUploadService uploadService, IFileManager fileManager, ILogger<StreamingUploadService> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        _fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The returned status tells the caller how far the request got: ChunkReceived for a stored
    /// chunk that is not the last one, and Finish with file count and items once the file is
    /// placed. A StreamingUploadException anywhere below becomes an error result, while any other
    /// exception type propagates to the caller.
    /// </summary>
    public StreamingUploadResult UploadFiles(StreamingUploadRequest uploadRequest)
    {
        // Stays null until the job is resolved, so an error raised during lookup or path
        // validation yields a result whose job is null.
        StreamingUpload? job = null;
        try
        {
            var uploadParams = uploadRequest.UploadParams;

            job = GetStreamingUploadJob(uploadParams, out var targetPath, out var finalFilePath);

            CreateTempDirectory(job, uploadParams, targetPath);

            var chunkSaved = SaveFileChunkToDisk(job, uploadRequest);

            // A Finish request that also carries data stores that last chunk first, then falls
            // through to the finishing step below.
            if (!uploadParams.Finish && chunkSaved)
            {
                // The client has finished uploading a chunk of the file.
                // Indicate this to the caller and exit.
                return new StreamingUploadResult(StreamingUploadStatus.ChunkReceived, job);
            }

            if (uploadParams.Finish)
            {
                var (numberOfFilesUploaded, uploadedFiles) = FinishUpload(job, uploadParams, finalFilePath, targetPath);

                // The client has finished an upload. Either the whole file or just the last chunk requested
                var result = new StreamingUploadResult(StreamingUploadStatus.Finish, job)
                {
                    FileCount = numberOfFilesUploaded,
                    ItemsUploaded = uploadedFiles
                };
                return result;
            }

            return new StreamingUploadResult(StreamingUploadStatus.Ok, job);
        }
        catch (StreamingUploadException e)
        {
            return new StreamingUploadResult(e, job!);
        }
    }

    private StreamingUpload GetStreamingUploadJob(StreamingUploadParams uploadParams, out string targetPath, out string finalFilePath)
    {
        var job = GetAndValidateUploadJob(uploadParams.UploadId, uploadParams.ParentId);

        ValidateAndFixUploadJobForFinishUpload(uploadParams, job);

        targetPath = GetTargetPath(uploadParams.ParentId);
        finalFilePath = targetPath + job.Filename;
        // This is the same folder that GetAndValidateUploadJob builds from the parent path and
        // upload id, so its cleanup of unknown ids hits the folder that chunks are written to.
        job.TempDir = targetPath + uploadParams.UploadId + "\\";

        // Runs before the temp folder is created or any chunk is written, so a rejected path stops
        // the request before anything reaches the share.
        FileUtility.AssertPathWithinRoot(targetPath, finalFilePath);

        return job;
    }

    /// <summary>
    /// A StreamingUpload built from the id has an empty Filename when the id is not recognised. In
    /// that case any leftovers for the id are removed, both the folder under the parent and the
    /// configured temp folder, and the request fails with FileNameMissing.
    /// </summary>
    private StreamingUpload GetAndValidateUploadJob(string? uploadId, string? parentId)
    {
        _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' calling GetAndValidateUploadJob()");
        var targetPath = FileUtility.GetDecryptedFolderPathById(parentId).TrimEnd(Path.DirectorySeparatorChar)
                         + Path.DirectorySeparatorChar + uploadId + Path.DirectorySeparatorChar;
        var job = new StreamingUpload(uploadId);
        if (job.Filename == "")
        {
            _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Unrecognized Upload ID");
            // The id is appended to the parent path without checks, so the path check is made
            // before the recursive delete below.
            FileUtility.AssertPathWithinRoot(FileUtility.GetDecryptedFolderPathById(parentId).TrimEnd(Path.DirectorySeparatorChar)
                                             + Path.DirectorySeparatorChar, targetPath);
            
            _authService.RunImpersonated(() =>
            {
                if (Directory.Exists(targetPath))
                {
                    _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Deleting directory " + targetPath);
                    NSOnPremise.DeleteDirectory(targetPath);
                }
                else
                    _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Directory does not exist " + targetPath);
            });
            
            
            // A second per-upload location from configuration is cleaned as well, and outside
            // impersonation.
            var tempDir = ConfigurationWrapper.GetTempDir(uploadId);
            if (Directory.Exists(tempDir))
            {
                _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Deleting directory " + tempDir);
                NSOnPremise.DeleteDirectory(tempDir);
            }
            else
                _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Directory does not exist " + tempDir);

            throw new StreamingUploadException(StreamingUploadErrorCode.FileNameMissing);
        }

        _logger.LogInformation($$"""
                                 upload-streaming-2: Job validated successfully by the GetAndValidateUploadJob() method.
                                   Filename - {{job.Filename}} and uploadId  - {{job.UploadId}}
                                 """);

        return job;
    }
        
    /// <summary>
    /// Only a finishing request needs size and hash, and values stored on the job win over query
    /// values. Here -1 and "" mean unknown. Example: job.FileSize -1 with query 2048 becomes 2048,
    /// but both -1 fails with FileSizeMissing. A null or empty hash fails with FileHashMissing.
    /// </summary>
    private void ValidateAndFixUploadJobForFinishUpload(StreamingUploadParams uploadParams, StreamingUpload job)
    {
        if (uploadParams.Finish)
        {
            _logger.LogInformation($"upload-streaming-2: ID='{uploadParams.UploadId}' Inside if(finish)");
            // Use hash from query string, if we didn't receive it via another parameter.
            if (job.FileHash == "" && uploadParams.FileHash != "")
                job.FileHash = uploadParams.FileHash;
            if (job.FileSize == -1 && uploadParams.FileSize != -1)
                job.FileSize = uploadParams.FileSize;

            if (job.FileSize == -1)
            {
                throw new StreamingUploadException(StreamingUploadErrorCode.FileSizeMissing);
            }

            if (string.IsNullOrEmpty(job.FileHash))
            {
                throw new StreamingUploadException(StreamingUploadErrorCode.FileHashMissing);
            }
        }
    }

    /// <summary>
    /// Example: a folder path "D:\Share\Docs" becomes "D:\Share\Docs\", so later string
    /// concatenation forms child paths. An empty or missing path fails with TargetPathMissing.
    /// </summary>
    private string GetTargetPath(string? parentId)
    {
        var targetPath = FileUtility.GetDecryptedFolderPathById(parentId);
        if (targetPath.IsNullOrEmpty())
        {
            throw new StreamingUploadException(StreamingUploadErrorCode.TargetPathMissing);
        }

        if (!targetPath.EndsWith("\\"))
            targetPath += "\\";
        return targetPath;
    }

    /// <summary>
    /// The folder is created only when absent, so every chunk after the first reuses it.
    /// </summary>
    private void CreateTempDirectory(StreamingUpload job, StreamingUploadParams uploadParams, string targetPath)
    {
        _authService.RunImpersonated(() =>
        {
            if (!Directory.Exists(job.TempDir))
            {
                try
                {
                    Directory.CreateDirectory(job.TempDir);
                    _logger.LogInformation("upload-streaming-2: Directory created successfully - " + job.TempDir);
                }
                catch (UnauthorizedAccessException)
                {
                    // On a permission failure, the configured temp folder for the upload is
                    // removed and the request fails with UnauthorizedAccess. Other exceptions from
                    // CreateDirectory pass through unchanged.
                    var logErrorMessage = "The user doesn't have write permission on the folder " + targetPath;
                    _logger.LogError($"upload-streaming-2: ID='{uploadParams.UploadId}' " + logErrorMessage);
                    _fileManager.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));
                    throw new StreamingUploadException(StreamingUploadErrorCode.UnauthorizedAccess, logErrorMessage);
                }
            }
        });
    }

    /// <summary>
    /// Returns true only when bytes were written. A request without data is accepted only when
    /// Finish is set, and then nothing is written.
    /// </summary>
    private bool SaveFileChunkToDisk(StreamingUpload job, StreamingUploadRequest uploadRequest)
    {
        var uploadParams = uploadRequest.UploadParams;
        var chunkSaved = false;
        var fileData = GetFileData(job, uploadRequest);

        if (fileData == null && !uploadParams.Finish)
        {
            _logger.LogError($"upload-streaming-2: ID='{uploadParams.UploadId}' StorageCenter Error - Null chunk received in upload-streaming-2.");
            throw new StreamingUploadException(StreamingUploadErrorCode.NullChunkReceived);
        }

        if (fileData != null)
        {
            var contentLength = fileData.Length;

            // Gives the MD5 of the chunk as hex when the query carries a chunk hash, otherwise an
            // empty string.
            var hash = CheckHashForInvalidUpload(fileData, uploadParams.Hash);

            if(hash != uploadParams.Hash)
            {
                _logger.LogError($"upload-streaming-2: ID='{uploadParams.UploadId}' Chunk hash mismatch. Received {contentLength} bytes. Query string hash is '{uploadParams.Hash}', calculated hash is '{hash}'.");
                // On a mismatch the upload is marked finished in UploadList and both temp
                // locations are deleted, so the client must start over with a new upload.
                UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, string.Empty);
                    
                //Add impersonation while deleting from the temp directory
                _authService.RunImpersonated(() => 
                NSOnPremise.DeleteDirectory(job.TempDir));
                    
                NSOnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));
                throw new StreamingUploadException(StreamingUploadErrorCode.ChunkHashMismatch);
            }
                
            _authService.RunImpersonated(() =>
            {
                var uploadFile = new UploadFileWrapper(job);
                // The running hash is fed at the current offset and index before the bytes are
                // written. ComputeFinalHash at finish depends on every chunk passing through here
                // in order.
                uploadFile.UpdateRunningHash(fileData, job.BytesReceivedSoFar, (int)job.Index, 1);
                uploadFile.WriteBytes(fileData, job.BytesReceivedSoFar, (int)job.Index);
            });

            chunkSaved = true;
            // Offsets advance only after a successful write. Example: chunks of 1000 and 500 bytes
            // leave BytesReceivedSoFar 1500 and Index 2. Save persists these values for the next
            // request.
            job.BytesReceivedSoFar += contentLength;
            job.Index++;
            job.Save();

            // Replaces the local buffer variable, which the lambda above also captured, with an
            // empty array, dropping this method's reference to the chunk bytes.
            Array.Resize(ref fileData, 0);
        }

        // UploadList receives the running byte total, not the size of this chunk.
        if (chunkSaved)
            UploadList.UpdateUpload(job.UploadId, job.BytesReceivedSoFar);

        return chunkSaved;
    }

    /// <summary>
    /// The whole-file hash is verified before anything is moved, so a corrupt file never reaches
    /// the target folder. Entries in the Hashtable map a temp file path to its intended name. Each
    /// entry has three outcomes: the target is absent and the file is moved; the target exists with
    /// Overwrite set and the upload service replaces it, possibly under another name; or the target
    /// exists without Overwrite and the upload fails with FileAlreadyExists after cleanup.
    /// </summary>
    private (int numberOfFilesUploaded, List<ItemUpload> uploadedFiles) FinishUpload(StreamingUpload job, StreamingUploadParams uploadParams, string finalFilePath, string targetPath)
    {
        var uploadedFileHash = _authService.RunImpersonated(() => GetUploadedFileHash(job));

        var files = new Hashtable();
        var numberOfFilesUploaded = 0;
        
        var localFilename = job.TempDir + job.NewFileName;
        // The count comes from the entries added to files, and the shown overloads each add one
        // entry and return 1.
        numberOfFilesUploaded += ProcessFileFromDisk(localFilename, job, files);
        
        if (numberOfFilesUploaded == 0)
        {
            var logErrorMessage = "upload-streaming-2: ID='" + uploadParams.UploadId +
                                  "' No files processed successfully!";
            _logger.LogError(logErrorMessage);
            throw new StreamingUploadException(StreamingUploadErrorCode.NoFilesProcessed);
        }

        var uploadedFiles = new List<ItemUpload>();

        // Keys are temp file paths, and the destination name comes from the job.
        foreach (string? localFile in files.Keys)
        {
            var filename = job.Filename;

            try
            {
                // Each file-system call runs in its own impersonated call, including the existence
                // check.
                if (!_authService.RunImpersonated(() => File.Exists(finalFilePath)))
                {
                    _authService.RunImpersonated(() => File.Move(localFile, finalFilePath));
                }
                else if (uploadParams.Overwrite)
                {
                    //file already exists but upload has overwrite set to true. Need to overwrite it..
                    filename = _authService.RunImpersonated(() => _uploadService.OverwriteWithUploadedFile(filename, job,
                        localFile, targetPath, finalFilePath).ExecuteSync());
                }
                else
                {
                    _authService.RunImpersonated(() =>
                    {
                        //(cleanup) There is not much more we can do since the files have been uploaded
                        UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize,
                            uploadParams.FileSize, string.Empty);
                    
                        _fileManager.DeleteDirectory(job.TempDir);
                    });
                    
                    _logger.LogError("upload-streaming-2 :: FileData not saved, File already exists in target path");
                    _fileManager.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));
                
                    throw new StreamingUploadException(StreamingUploadErrorCode.FileAlreadyExists);
                }

                // Save filename...because the block above might have changed it
                finalFilePath = targetPath + filename;

                var fileId = FileUtility.GetFileId(finalFilePath);

                // The item reports the declared job size and the hash verified at the start of
                // FinishUpload.
                var uploadedFile = new ItemUpload(filename, job.FileSize, finalFilePath, uploadedFileHash, fileId,
                    string.Empty);

                uploadedFiles.Add(uploadedFile);
            }
            catch (ThreadAbortException)
            {
                // Catch the ThreadAbortException and rethrow to deal with it.
                // This needs to be first, because it's going to be caught by the catch all logic below.
                throw;
            }
            catch (StreamingUploadException)
            {
                // Rethrown as is, so specific codes such as FileAlreadyExists are not turned into
                // UnexpectedException by the catch-all below.
                throw;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "upload-streaming-2 :: Exception thrown");
                // When the exception has no message, the filename is reported instead.
                var errorDetails = string.IsNullOrEmpty(e.Message)
                    ? "Upload failed for File:(" + filename + ")"
                    : e.Message;
                throw new StreamingUploadException(StreamingUploadErrorCode.UnexpectedException, errorDetails);
            }
        }

        return (numberOfFilesUploaded, uploadedFiles);
    }

    /// <summary>
    /// An empty result when no chunk hash is expected lets the comparison in SaveFileChunkToDisk
    /// pass for an empty query hash.
    /// </summary>
    private static string CheckHashForInvalidUpload(byte[] fileData, string? hash)
    {
        if (!hash.IsNullOrEmpty())
        {
            return Utils.BytesToHex(Encryption.Wrapper.CreateMD5Object().GetBytes(fileData));
        }
        return string.Empty;
    }

    /// <summary>
    /// The hash returned here comes from the running hash built chunk by chunk, not from reading
    /// the file back.
    /// </summary>
    private string GetUploadedFileHash(ResumableUploadBase job)
    {
        var uploadFile = new UploadFileWrapper(job);

        var computedHash = uploadFile.ComputeFinalHash();
        var calculatedHash = string.Empty;

        var logHashDebugMessage = !calculatedHash.IsNullOrEmpty()
            ? $"computed hash from upload info: '{computedHash}'; calculated hash from file: '{calculatedHash}'"
            : $"computed hash from upload info: '{computedHash}'";
        
        _logger.LogDebug(logHashDebugMessage);

        // The check is skipped for a size of 0 or less, for an empty sent hash, and for a sent
        // hash of "none" in any letter case. Otherwise a difference raises UnexpectedException
        // with "File hash does not match.".
        if (job.FileSize > 0)
        {
            if (!job.FileHash.IsNullOrEmpty() && job.FileHash.ToLower() != "none" && (computedHash != job.FileHash ||
                (!calculatedHash.IsNullOrEmpty() && calculatedHash !=
                job.FileHash))) //We check both our computed hash as well as the hash computed by the Web App.
            {
                try
                {
                    var hashMismatchErrorMessage = "File hash does not match.";
                    if (computedHash != job.FileHash)
                    {
                        _logger.LogError($"{hashMismatchErrorMessage} Sent hash was '{job.FileHash}' but the received file's computed hash is '{computedHash}'.");
                        throw new ApplicationException(hashMismatchErrorMessage);
                    }
                    else if (!calculatedHash.IsNullOrEmpty() && calculatedHash != job.FileHash)
                    {
                        _logger.LogError($"{hashMismatchErrorMessage} Sent hash was '{job.FileHash}' but the received file's calculated hash is '{calculatedHash}'.");
                        throw new ApplicationException(hashMismatchErrorMessage);
                    }
                }
                catch (ApplicationException e)
                {
                    // Reported as the upload's failure, so the caller answers the error and removes the temp folders.
                    throw new StreamingUploadException(StreamingUploadErrorCode.UnexpectedException, e.Message);
                }
            }
        }

        return computedHash;
    }

    /// <summary>
    /// A posted file part is preferred, and its length is cast to int. Otherwise the raw request
    /// stream is read using TotalBytes.
    /// </summary>
    private byte[] GetFileData(ResumableUploadBase job, StreamingUploadRequest uploadRequest)
    {
        return uploadRequest.FileData != null ? GetFileContent(uploadRequest.FileData.FileContent, (int)uploadRequest.FileData.ContentLength) : GetFileContent(uploadRequest.InputStream, uploadRequest.TotalBytes);
    }

    /// <summary>
    /// The buffer is sized from the declared length, and the loop repeats because Read may return
    /// fewer bytes than requested. If the stream ends early, the array keeps its full length and
    /// the unread tail stays zero. Example: length 10 with 6 bytes available gives 6 data bytes and
    /// 4 zeros.
    /// </summary>
    private byte[] GetFileContent(Stream fileContentStream, int contentLength)
    {
        var data = new byte[contentLength];
        // Reading always starts at byte 0, whatever the stream's current position. A stream that
        // cannot seek throws NotSupportedException here.
        fileContentStream.Seek(0, SeekOrigin.Begin);
        var offset = 0;
        int read;
        while (offset < contentLength && (read = fileContentStream.Read(data, offset, contentLength - offset)) > 0)
            offset += read;
        return data;
    }

    /// <summary>
    /// Hashtable.Add throws ArgumentException if the same temp path is added twice.
    /// </summary>
    private static int ProcessFileFromDisk(string localFilename, ResumableUploadBase job, Hashtable files)
    {
        files.Add(localFilename, job.Filename);
        return 1; // Processed 1 file
    }
        
    /// <summary>
    /// Same as the overload above, but with the destination name given directly rather than taken
    /// from the job.
    /// </summary>
    private static int ProcessFileFromDisk(string localFilename, string realFilename, Hashtable files)
    {
        files.Add(localFilename, realFilename);
        return 1; // Processed 1 file
    }
}
