/*
 * Handles one upload request against a network-share target. It reads query parameters into
 * instance fields, loads the stored upload job by its id, and resolves and checks the target
 * folder. It then either writes one received chunk into a per-upload temporary folder under the
 * target, or, on the finishing call, checks the whole file's hash and moves it to its final path.
 * All steps share state through private fields, so an instance serves one request and the public
 * methods must run in the order ThreadedUploadService calls them. Failures surface as exceptions
 * carrying HTTP status codes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.Libraries.Logging;
using StorageCenter.Libraries;
using static StorageCenter.Libraries.Encryption;
using File = System.IO.File;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers
{
    public class ProcessUploadData
    {
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly IHttpContextWrapper _httpContext;
        private readonly IAuthService _authService;
        private readonly IUploadService _uploadService;
        private readonly IFileManager _fileManager;
        /// <summary>
        /// Bytes of the current chunk. GetFileData fills this buffer and SaveJob empties it at the
        /// end.
        /// </summary>
        private byte[] _fileData;
        private string _computedFinalHash = "";
        private string _finalFilePath;
        /// <summary>
        /// -1 means the query string carried no filesize.
        /// </summary>
        private long _fileSize = -1;
        /// <summary>
        /// Per-chunk hash from the query string. When it is empty, the chunk hash check in SaveJob
        /// always passes.
        /// </summary>
        private string _hash = "";
        /// <summary>
        /// Path of the assembled file inside the temporary upload folder. GetUploadedFileHash sets
        /// it and SaveUploadedFile moves it, so the hash step must come first.
        /// </summary>
        private string _localPath = "";
        private string _parentId = "";
        private CompoundResponse _item;
        private ThreadedUpload _job;
        /// <summary>
        /// Decrypted parent folder path, which always ends in a backslash once GetTargetPath has
        /// run.
        /// </summary>
        private string _targetPath = "";
        private string _tool = "";
        private string _uploadId = "";
        private bool _overwrite;
        private string _finalStatus = "";
        private readonly ILogger<ProcessUploadData> _logger;


        /// <summary>
        /// Only cicoService comes from the caller, and it goes to the upload service used for
        /// overwrites. Every other collaborator is built here.
        /// </summary>
        public ProcessUploadData(ICicoService cicoService)
        {
            _inputParameterValidator = new InputParameterValidator();
            _httpContext = new HttpContextWrapper();
            _authService = new AuthService();
            _uploadService = new UploadService(cicoService);
            _fileManager = new FileManager();
            _logger = new SzcLogger<ProcessUploadData>();
        }

        /// <summary>
        /// save the files to the correct location
        /// </summary>
        public void SaveJob(HttpRequestMessage request)
        {
            // Requires GetFileData to have run first. A null buffer means no chunk was read and is
            // reported as an error.
            if (_fileData != null && _fileData.Length >= 0)
            {
                var fileSize = _fileData.Length;
                // With no hash in the query string, CheckHashForInvalidUpload returns an empty
                // string that equals the empty _hash, so the check passes. Otherwise the MD5 hex
                // of the chunk must equal the sent string exactly.
                var computedData = CheckHashForInvalidUpload(_fileData, _hash);
                if (computedData != _hash)
                {
                    var message = "Chunk hash mismatch.";
                    _logger.LogError($"UploadId='{_uploadId}' {message} Recieved {fileSize} bytes. Query string hash is '{_hash}', calculated hash is '{computedData}'.");
                    throw new ODataException(HttpStatusCode.InternalServerError, message);
                }
                // The byte offset comes from the current HTTP context's query string and form,
                // while the chunk index comes from the request message. A missing value becomes
                // -1, and a non-numeric one throws FormatException.
                SharedUtils.ParseQueryString(_httpContext.Request.Url.Query.TrimStart('?'),
                    SharedUtils.AllowedClientQueryStringParameters, out var dataDict, out var otherDict);
                var httpParams = MeldaRix.Libraries.StorageCenter.Utils.GetUploadParams(dataDict, otherDict, _httpContext.Request.Form, null);
                var byteOffset = httpParams["byteOffset"] == null ? -1 : long.Parse(httpParams["byteOffset"]);
                var chunkIndex = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index") == null ? -1 : int.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index"));
                UploadFileWrapper fileWrapper = new UploadFileWrapper(_job);

                // Chunks go into a folder named after the upload id inside the target. For
                // example, target \\share\\docs\\ and id abc give \\share\\docs\\abc\\.
                fileWrapper.TargetPath = _targetPath + _uploadId + "\\";
                var filePath = _targetPath + _uploadId + "\\" + _job.NewFileName;
                var tempFolderInTarget = Path.GetDirectoryName(filePath);
                try
                {
                     // The job's local temp folder is created under the service identity, and the
                     // folder in the target is created under the impersonated user.
                     // CreateDirectory does nothing when the folder exists, so later chunks pass
                     // through here unharmed.
                     Directory.CreateDirectory(_job.TempDir);

                     _authService.RunImpersonated(() =>  Directory.CreateDirectory(tempFolderInTarget));
                }
                catch (UnauthorizedAccessException)
                {
                    // On a permission failure, the job's temp folder is removed under
                    // impersonation before the error is raised.
                    _authService.RunImpersonated(() => NSOnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir(_job.UploadId) ));
                    throw new ODataException(HttpStatusCode.InternalServerError,
                        $"ThreadedUpload::SaveJob: ID='{_uploadId}' The user doesn't have permissions write " +
                        $"permission on the folder {_targetPath}");
                }

                // The running hash is updated before the bytes are written. Both calls receive the
                // same offset and index for this chunk.
                fileWrapper.UpdateRunningHash(_fileData, byteOffset, chunkIndex, _job.NumberOfUploadThreads);

                fileWrapper.WriteBytes(_fileData, byteOffset, chunkIndex);

                // Progress is saved on the job and copied to the upload list, so the next request,
                // which builds a new instance and reloads the job, sees the new total.
                _job.BytesReceivedSoFar += fileSize;
                _job.Save();

                UploadList.UpdateUpload(_job.UploadId, _job.BytesReceivedSoFar);
                // Shrinks the buffer to zero length so this instance no longer holds the chunk's
                // bytes.
                System.Array.Resize(ref _fileData, 0); //dump the memory from last chunk;
            }
            else
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Null chunk received for UploadId =" + _uploadId);
            }
        }

        /// <summary>
        /// Needs _parentId from ParseParameters and _job from GetAndValidateUploadJob. A trailing
        /// backslash is added so that, for example, \\share\\docs and report.pdf give
        /// \\share\\docs\\report.pdf. AssertPathWithinRoot then checks that the final path stays
        /// inside the target folder.
        /// </summary>
        public void GetTargetPath()
        {
            _targetPath = FileUtility.GetDecryptedFolderPathById(_parentId);
            if (_targetPath.IsNullOrEmpty())
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "File uploaded with no target id");
            }

            if (!_targetPath.EndsWith("\\"))
                _targetPath += "\\";

            _finalFilePath = _targetPath + _job.Filename;
            FileUtility.AssertPathWithinRoot(_targetPath, _finalFilePath);
        }

        public void ParseParameters(HttpRequestMessage request)
        {
            //The final part of the upload request will have the parentid parameter. The chunked calls wont, Note, the parentid may be ignored by the caller
            _parentId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("parentid") ?? "";
            _uploadId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("uploadid");
            _hash = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("hash") ?? "";
            _tool = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("tool") ?? "";
            // A missing filesize gives -1, and a non-numeric one throws FormatException.
            _fileSize = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize") == null
                ? -1
                : long.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize"));
            // The tool name always gets this fixed prefix, even when the parameter was absent.
            _tool = "StorageZoneConnector-" + _tool;
            var overwrite = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("overwrite");
            // Overwrite turns on only for "true" in any letter case or for "1", after trimming.
            // Any other value leaves it false.
            if (!overwrite.IsNullOrEmpty())
            {
                overwrite = overwrite.Trim();
                if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                {
                    _overwrite = true;
                }
            }
        }

        /// <summary>
        /// Both the chunk handler and the finish handler call this, so every request needs a
        /// non-empty parentid and an upload id that IsUploadIdValid accepts.
        /// </summary>
        public void ValidateParameters()
        {
            if (_uploadId == "" || _parentId.IsNullOrEmpty()
                || !_inputParameterValidator.IsUploadIdValid(_uploadId))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "ProcessUploadData: ID='" + _uploadId + "' Missing or invalid parameters.");
            }
        }

        public void GetAndValidateUploadJob()
        {
            // Loads the stored job for the upload id. An empty filename is taken to mean no such
            // job exists.
            _job = new ThreadedUpload(_uploadId);
            if (_job.Filename == "")
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"ProcessUploadData: ID='{_uploadId}' Unrecognized Upload ID.");
            }
        }

        /// <summary>
        /// Computes the chunk's MD5 hex only when a hash was sent. Otherwise it returns an empty
        /// string so the comparison in SaveJob passes.
        /// </summary>
        private static string CheckHashForInvalidUpload(byte[] fileData, string hash)
        {
            if (!hash.IsNullOrEmpty())
            {
                return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex((Wrapper.CreateMD5Object().GetBytes(fileData))!);
            }

            return "";
        }

        /// <summary>
        /// Needs _job for its temp folder. A multipart body is first saved to a file in that
        /// folder, then read back into memory and the file deleted. Any other body is read straight
        /// from the content stream.
        /// </summary>
        public byte[] GetFileData(HttpRequestMessage request)
        {
            _fileData = null;
            if (request.Content.IsMimeMultipartContent())
            {
                var uploadedFiles = new List<string>(); // List of file names uploaded
                var tempDir = _job.TempDir;
                var streamProvider = new CustomMultipartFormDataStreamProvider(tempDir);
                // The multipart read runs on a long-running task and is waited on, so the calling
                // thread blocks until the whole body is on disk.
                Task.Factory.StartNew(() =>
                        request.Content.ReadAsMultipartAsync(streamProvider).Result.Contents,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default).Wait();

                foreach (MultipartFileData filePath in streamProvider.FileData) // Loop through uploaded files
                {
                    uploadedFiles.Add(Path.GetFileName(filePath.LocalFileName));
                }

                // Only the first saved part is used. Its path is built by plain concatenation, so
                // the job's temp folder path must already end in a separator.
                tempDir += uploadedFiles.FirstOrDefault();
                int fileLength = (int)new FileInfo(tempDir).Length;
                _fileData = new byte[fileLength];
                var fs = new FileStream(tempDir, FileMode.Open, FileAccess.Read);

                fs.Read(_fileData, 0, fileLength);
                fs.Close();
                File.Delete(tempDir);
            }
            else
            {
                request.Content.ReadAsStreamAsync().ContinueWith(t =>
                {
                    //  "Chunked upload, get raw content stream";
                    var stream = t.Result;
                    // The buffer is sized from the stream length. An empty body gives a
                    // zero-length array, which SaveJob still accepts and records.
                    _fileData = new byte[stream.Length];
                    if (_fileData.Length != 0)
                    {
                        stream.Read(_fileData, 0, _fileData.Length); //this is inefficent
                    }
                }).Wait();
            }

            return _fileData;
        }

        /// <summary>
        /// Points the wrapper at the temporary upload folder, computes the assembled file's hash,
        /// and records that file's path for SaveUploadedFile. The comparison is skipped when the
        /// job has no size, no hash, or the hash "none" in any case; otherwise a mismatch throws
        /// ApplicationException.
        /// </summary>
        public void GetUploadedFileHash()
        {
            UploadFileWrapper fileWrapper = new UploadFileWrapper(_job);

            var tempFolderDir = _targetPath + _uploadId + "\\";
            var filePath = _targetPath + _uploadId + "\\" + _job.NewFileName;
            fileWrapper.TargetPath = tempFolderDir;
            _localPath = filePath;
            var computedHex = fileWrapper.ComputeFinalHash();
            var computedData = "";

            if (_job.FileSize > 0 && !_job.FileHash.IsNullOrEmpty() && _job.FileHash.ToLower() != "none" && (computedHex != _job.FileHash ||
                (!computedData.IsNullOrEmpty() && computedData != _job.FileHash)))
            {
                var message = "File hash does not match.";
                if (computedHex != _job.FileHash)
                {
                    _logger.LogError($"{message} Sent hash was '{_job.FileHash}' but the received file's computed hash is '{computedHex}'.");
                    throw new ApplicationException(message);
                }

                if (!computedData.IsNullOrEmpty() && computedData != _job.FileHash)
                {
                    _logger.LogError($"{message} Sent hash was '{_job.FileHash}' but the received file's calculated hash is '{computedData}'.");
                    throw new ApplicationException(message);
                }
            }

            // Kept for the md5 field of the response.
            _computedFinalHash = computedHex;
        }

        /// <summary>
        /// Needs _localPath from GetUploadedFileHash and _finalFilePath from GetTargetPath. The
        /// existence check and the move both run as the impersonated user.
        /// </summary>
        public void SaveUploadedFile()
        {
            var isFileAlreadyExists = _authService.RunImpersonated(() => File.Exists(_finalFilePath));
            var parentId = string.Empty;
            if (!isFileAlreadyExists)
            {
                // files does not exist at the target, so we move it to the final location
                _authService.RunImpersonated(() => File.Move(_localPath, _finalFilePath));
            }
            // else if target contains existing folder path and overwrite is true then we delete the existing and move new one to the final location
            else if (_overwrite)
            {
                // The overwrite path returns a file name that replaces the job's. GetUploadedItem
                // later uses that name for the id and the response.
                _job.Filename = _uploadService.OverwriteWithUploadedFile(parentId, _job, _localPath, _targetPath, _finalFilePath).ExecuteSync();
            }
            // else we notify this as an error saying we do not overwrite an existing content
            else
            {
                // When the file exists and overwrite is off, the upload is marked finished and
                // both temp folders are removed before 409 Conflict is thrown.
                UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, _finalStatus);

                _fileManager.DeleteDirectory(_job.TempDir);
                CleanUpTempInTarget();
                throw new ODataException(
                    HttpStatusCode.Conflict,
                    "FileData not saved, File already exists in target path"
                );
            }
            
            CleanUpTempInTarget();
        }

        private void CleanUpTempInTarget()
        {
            // Makes _targetPath end in exactly one directory separator before the upload's temp
            // folder path is rebuilt from it.
            _targetPath = _targetPath.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            var tempFolderInTarget = Path.GetDirectoryName(_targetPath + _uploadId + Path.DirectorySeparatorChar + _job.NewFileName);
            NSOnPremise.CleanupUploadTempFolders(_uploadId, _fileSize, _finalStatus, _job, tempFolderInTarget);
        }

        /// <summary>
        /// Rebuilds the folder from _parentId and uses _job.Filename, which SaveUploadedFile may
        /// have replaced on overwrite.
        /// </summary>
        private string GetUploadedFileId()
        {
            var targetPath = FileUtility.GetDecryptedFolderPathById(_parentId).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return FileUtility.GetFileId(targetPath + _job.Filename);
        }

        public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
        {
            public CustomMultipartFormDataStreamProvider(string path) : base(path)
            {
            }

            public override string GetLocalFileName(HttpContentHeaders headers)
            {
                // Prefixes a random GUID to the client's file name, with quotes stripped and any
                // directory part dropped. Parts saved into the same temp folder therefore get
                // distinct names.
                return Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(headers.ContentDisposition.FileName.Replace("\"", string.Empty));
            }
        }

        /// <summary>
        /// Must run after SaveUploadedFile, because the file id is derived from the name and folder
        /// the file ends up with.
        /// </summary>
        public ItemUpload GetUploadedItem()
        {
            ItemUpload itemUploaded = new ItemUpload(_job.Filename, _job.FileSize, _finalFilePath, _computedFinalHash,
                GetUploadedFileId(), string.Empty);
            return itemUploaded;
        }

        public CompoundResponse GetCompoundResponseItem(ItemUpload itemUploaded)
        {
            _item = new CompoundResponse();
            _item.Add("id", itemUploaded.FileID);
            _item.Add("filename", itemUploaded.Filename);
            // Display name and file name carry the same job file name.
            _item.Add("displayname", itemUploaded.Filename);
            _item.Add("size", itemUploaded.Size);
            _item.Add("md5", itemUploaded.Hash);
            return _item;
        }
    }
}
