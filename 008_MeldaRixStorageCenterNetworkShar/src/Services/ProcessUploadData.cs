/*
 * Takes one uploaded chunk or file and places it into a network share folder. The methods share
 * per-request state in instance fields, so they must run in order. ParseParameters fills the ids,
 * hash and flags from the query. The job must then be loaded before GetTargetPath resolves the
 * folder. GetFileData fills the byte buffer that SaveJob checks against the client MD5 and writes
 * into a per-upload subfolder of the target. GetUploadedFileHash checks the assembled file,
 * SaveUploadedFile moves or overwrites it into place, and the item and response builders read the
 * final job and hash values.
 */
using AutoMapper;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using MeldaRix.StorageCenter.Web.Shared;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    /// <summary>
    /// process incoming uploads 2:ProcessUploadData
    /// </summary>
    public class ProcessUploadData
    {
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly IHttpContextWrapper _httpContext;
        private readonly IAuthService _authService;
        private readonly IUploadService _uploadService;
        private readonly IFileManager _fileManager;
        private readonly ILogger<ProcessUploadData> _logger;

        /// <summary>
        /// Per-request state written by ParseParameters, GetTargetPath, GetFileData and the hash
        /// step and read by every later call, so one instance serves exactly one upload request.
        /// </summary>
        private string _computedFinalHash = "";
        private byte[] _fileData;
        /// <summary>
        /// Stays -1 when the request carries no filesize query parameter.
        /// </summary>
        private long _fileSize = -1;
        private string _finalFilePath;
        private string _hash = "";
        private string _localPath = "";
        private string _parentId = "";
        private bool _overwrite = false;
        private string _targetPath = "";
        private string _tool = "";
        private string _uploadId = "";
        private string _finalStatus = "";
        private CompoundResponse _item;

        /// <summary>
        /// Null until GetAndValidateUploadJob runs, so GetTargetPath, SaveJob and every later step
        /// depend on that call having happened first.
        /// </summary>
        private ThreadedUpload _job;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProcessUploadData(ICicoService cicoService)
        {
            // Collaborators are built here rather than injected; only the cico service comes from
            // the caller, and it is passed on to the upload service.
            _inputParameterValidator = new InputParameterValidator();
            _httpContext = new HttpContextWrapper();
            _authService = new AuthService();
            _uploadService = new UploadService(cicoService);
            _fileManager = new FileManager();
            _logger = new Libraries.Logging.SzcLogger<ProcessUploadData>();
        }

        /// <summary>
        /// save the job
        /// </summary>
        /// <param name="httpContext"></param>
        public void SaveJob(IHttpContextWrapper httpContext)
        {
            var request = httpContext.Request;

            // GetFileData always leaves a non-null array, so null here means it was not called
            // before SaveJob.
            if (_fileData != null)
            {
                var bytesReceivedSoFar = _fileData.Length;

                // With no hash query parameter both sides are empty strings and the check passes;
                // otherwise the MD5 hex of this chunk must equal the client value exactly,
                // including letter case, because Equals is ordinal.
                String clientHash = CheckHashForInvalidUpload(_fileData, _hash);
                if (!clientHash.Equals(_hash))
                {
                    String message = "Chunk hash mismatch.";
                    _logger.LogError($"UploadId='{_uploadId}' {message} Recieved {bytesReceivedSoFar} bytes. Query string hash is '{_hash}', calculated hash is '{clientHash}'.");
                    throw new ODataException(HttpStatusCode.InternalServerError, message);
                }

                // byteOffset may come from the query string or the posted form via
                // GetUploadParams, while index below is read only from the query; either one
                // defaults to -1 when absent.
                SharedUtils.ParseQueryString(_httpContext.Request.Url.Query.TrimStart('?'), SharedUtils.AllowedClientQueryStringParameters, out var uriParams, out var uriHeaders);
                var pars = Utils.GetUploadParams(uriParams, uriHeaders, _httpContext.Request.Form);

                string strByteOffset = pars["byteOffset"];
                var byteOffset = strByteOffset == null ? -1 : Int64.Parse(strByteOffset);

                string strIndex = request.Query["index"].FirstOrDefault();
                var index = strIndex == null ? -1 : int.Parse(strIndex);

                var UploadFile = new UploadFileWrapper(_job);

                // Chunks go into a subfolder named by the upload id. For example, with target
                // "D:\docs\", id "abc" and NewFileName "x.tmp", the file is "D:\docs\abc\x.tmp"
                // and the folder created is "D:\docs\abc". This relies on GetTargetPath having
                // added the trailing backslash.
                var finalFileName = _targetPath + _uploadId + "\\" + _job.NewFileName;
                UploadFile.TargetPath = _targetPath + _uploadId + "\\";
                var tempFolderInTarget = Path.GetDirectoryName(finalFileName);
                // The job temp dir is created under the service identity and the target subfolder
                // under impersonation. An UnauthorizedAccessException removes the job temp dir
                // before reporting the missing write permission.
                try
                {
                    Directory.CreateDirectory(_job.TempDir);
                    _authService.RunImpersonated(() => { Directory.CreateDirectory(tempFolderInTarget); });
                }
                catch (System.UnauthorizedAccessException)
                {
                    _authService.RunImpersonated(() => { NSOnPremise.DeleteDirectory(BusinessLogic.ConfigurationWrapper.GetTempDir(_job.UploadId)); });
                    throw new ODataException(HttpStatusCode.InternalServerError, $"ThreadedUpload::SaveJob: ID='{_uploadId}' The user doesn't have permissions write permission on the folder {_targetPath}");
                }
                // The running hash and the write get the same offset and index. The received byte
                // count is then added to the job, which is persisted, and the upload list is given
                // the cumulative total.
                UploadFile.UpdateRunningHash(_fileData, byteOffset, index, _job.NumberOfUploadThreads);
                UploadFile.WriteBytes(_fileData, byteOffset, index);
                _job.BytesReceivedSoFar += bytesReceivedSoFar;
                _job.Save();

                UploadList.UpdateUpload(_job.UploadId, _job.BytesReceivedSoFar);
                // Shrinking to zero frees the chunk buffer but keeps the field non-null, so a
                // repeat call without new data sees an empty array rather than null.
                Array.Resize(ref _fileData, 0);
            }
            else
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"Null chunk received for UploadId ={_uploadId}");
            }
        }

        /// <summary>
        /// Find the target's path
        /// </summary>
        public void GetTargetPath()
        {
            // An empty or null decrypted path for the parent id aborts the upload before any file
            // is touched.
            _targetPath = FileUtility.GetDecryptedFolderPathById(_parentId);
            if (_targetPath.IsNullOrEmpty())
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "File uploaded with no target id");
            }

            // The trailing backslash lets every later concatenation, here and in SaveJob, join
            // folder and file names directly.
            if (!_targetPath.EndsWith("\\")) _targetPath += "\\";
            _finalFilePath = _targetPath + _job.Filename;
        }

        /// <summary>
        /// parse upload parameters
        /// </summary>
        /// <param name="httpContext"></param>
        public void ParseParameters(IHttpContextWrapper httpContext)
        {
            var request = httpContext.Request;

            // Missing parameters become empty strings, which is the form ValidateParameters tests
            // for.
            _parentId = request.Query["parentid"].FirstOrDefault() ?? string.Empty;
            _uploadId = request.Query["uploadid"].FirstOrDefault() ?? string.Empty;
            _hash = request.Query["hash"].FirstOrDefault() ?? string.Empty;
            _tool = request.Query["tool"].FirstOrDefault() ?? string.Empty;

            string strFileSize = request.Query["filesize"].FirstOrDefault();
            // Int64.Parse throws on a non-numeric filesize value rather than falling back to -1.
            _fileSize = strFileSize == null ? -1 : Int64.Parse(strFileSize);
            // The prefix is applied even when no tool was sent, giving just
            // "StorageZoneConnector-".
            _tool = "StorageZoneConnector-" + _tool;

            var overwriteString = request.Query["overwrite"].FirstOrDefault();
            if (!overwriteString.IsNullOrEmpty())
            {
                overwriteString = overwriteString.Trim();
                // After trimming, only "true" in any letter case or "1" enables overwrite; any
                // other value leaves it false.
                if (overwriteString.ToLower().Equals("true") || overwriteString.Equals("1"))
                {
                    _overwrite = true;
                }
            }
        }

        /// <summary>
        /// validate the parameters of the request
        /// </summary>
        public void ValidateParameters()
        {
            // Every failure reports the same message, so the log does not tell which of the three
            // conditions failed.
            if (_uploadId == "" || _parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(_uploadId))
                throw new ODataException(HttpStatusCode.InternalServerError, $"ProcessUploadData: ID='{_uploadId}' Missing or invalid parameters.");
        }

        /// <summary>
        /// Get upload job and validate
        /// </summary>
        public void GetAndValidateUploadJob()
        {
            // The job is looked up from the upload id; an empty Filename is the signal that no
            // such upload is known.
            _job = new ThreadedUpload(_uploadId);
            if (_job.Filename == "")
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"ProcessUploadData: ID='{_uploadId}' Unrecognized Upload ID.");
            }
        }

        /// <summary>
        /// Returns the hex MD5 of the chunk only when the client supplied a hash, and an empty
        /// string otherwise so the caller's comparison succeeds trivially.
        /// </summary>
        private static String CheckHashForInvalidUpload(byte[] fileData, string hash)
        {
            if (!hash.IsNullOrEmpty())
            {
                return global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(global::StorageCenter.Libraries.EncryptionExtensions.GetBytes(global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object(), fileData));
            }

            return "";
        }

        /// <summary>
        /// retrieve the file data from the request
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        public async Task<byte[]> GetFileData(IHttpContextWrapper httpContext)
        {
            // Reset file data if it's already set
            _fileData = null;

            var request = httpContext.Request;
            // Only the first multipart file is used; any further parts are ignored.
            var files = await request.GetFiles();

            if (files.Count > 0)
            {
                var file = files[0];

                // The int cast limits a single part to what fits in a 32-bit length.
                var fileLength = (int)file.Length;

                _fileData = new byte[fileLength];
                using (var stream = file.OpenReadStream())
                {
                    stream.Read(_fileData, 0, fileLength);
                    stream.Close();
                }
            }
            else
            {
                // Without multipart files, the raw body is read, with the stream rewound to its
                // start first in case it was already consumed.
                _fileData = new byte[request.TotalBytes];
                request.InputStream.Seek(0, SeekOrigin.Begin);
                request.InputStream.Read(_fileData, 0, request.TotalBytes);
            }
            return _fileData;
        }


        /// <summary>
        /// Determine hash of file
        /// </summary>
        public void GetUploadedFileHash()
        {
            // Rebuilds the same per-upload path SaveJob wrote into and keeps it in _localPath as
            // the source for SaveUploadedFile.
            var fileChunks = new UploadFileWrapper(_job);
            var finalFileName = _targetPath + _uploadId + "\\" + _job.NewFileName;
            fileChunks.TargetPath = _targetPath + _uploadId + "\\";
            _localPath = finalFileName;

            string computedFinalHash = "";

            var calculatedFinalHash = fileChunks.ComputeFinalHash();

            // Verification only runs when the job has a positive size and a hash other than "none"
            // in any case. For example, FileHash "NONE" or size 0 skips it, and any mismatch is
            // logged and thrown as ApplicationException.
            if ((_job.FileSize > 0) && 
                (!String.IsNullOrEmpty(_job.FileHash)) && 
                (_job.FileHash.ToLower() != "none") && 
                ((calculatedFinalHash != _job.FileHash) || 
                ((!String.IsNullOrEmpty(computedFinalHash)) && 
                (computedFinalHash != _job.FileHash))))
            {
                String errorString = "File hash does not match.";
                if (calculatedFinalHash != _job.FileHash)
                {
                    _logger.LogError($"{errorString} Sent hash was '{_job.FileHash}' but the received file's computed hash is '{calculatedFinalHash}'.");
                    throw new ApplicationException(errorString);
                }
                if (!String.IsNullOrEmpty(computedFinalHash) && (computedFinalHash != _job.FileHash))
                {
                    _logger.LogError($"{errorString} Sent hash was '{_job.FileHash}' but the received file's calculated hash is '{computedFinalHash}'.");
                    throw new ApplicationException(errorString);
                }
            }
            // The calculated hash is stored even when verification was skipped, and it becomes the
            // md5 value in the response.
            _computedFinalHash = calculatedFinalHash;
        }

        /// <summary>
        /// Handle save for file
        /// </summary>
        public async Task SaveUploadedFile()
        {

            // The existence check and the move run impersonated, so they see the share with the
            // same rights as the writes in SaveJob.
            var exists = _authService.RunImpersonated<bool>(() =>
            {
                return System.IO.File.Exists(_finalFilePath);
            });

            var uploaded = string.Empty;
            if (!exists)
            {

                _authService.RunImpersonated(() => System.IO.File.Move(_localPath, _finalFilePath));
            }
            else
            {
                if (_overwrite)
                {
                    // The upload service does the overwrite and returns the resulting file name,
                    // which replaces the job's Filename for the id lookup and the response.
                    _job.Filename = await _uploadService.OverwriteWithUploadedFile(uploaded, _job, _localPath, _targetPath, _finalFilePath);
                }
                else
                {
                    // When overwrite is off, the upload is marked finished and both temp locations
                    // are removed before the Conflict is thrown, so nothing is left behind.
                    UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, _finalStatus);
                    _fileManager.DeleteDirectory(_job.TempDir);
                    CleanUpTempInTarget();
                    throw new ODataException(HttpStatusCode.Conflict, $"FileData not saved, File already exists in target path");
                }
            }
            CleanUpTempInTarget();
        }

        private void CleanUpTempInTarget()
        {
            // Normalises the target to exactly one trailing separator, so the folder passed on is
            // target plus upload id, the same subfolder SaveJob created.
            _targetPath = _targetPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var tempFolderInTarget = Path.GetDirectoryName(_targetPath + _uploadId + Path.DirectorySeparatorChar + _job.NewFileName);
            NSOnPremise.CleanupUploadTempFolders(_uploadId, _fileSize, _finalStatus, _job, tempFolderInTarget);
        }


        private string GetUploadedFileId()
        {
            // Resolves the path again from the parent id and uses the job's current Filename,
            // which an overwrite may have changed.
            var fileName = FileUtility.GetDecryptedFolderPathById(_parentId).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + _job.Filename;
            return FileUtility.GetFileId(fileName);
        }


        /// <summary>
        /// Gets the uploaded item.
        /// </summary>
        /// <returns></returns>
        public ItemUpload GetUploadedItem()
        {
            // Prepare Item
            return new ItemUpload(
                _job.Filename,
                _job.FileSize,
                _finalFilePath,
                _computedFinalHash,
                GetUploadedFileId(),
                string.Empty
                );
        }



        /// <summary>
        /// Create item's compond response.
        /// </summary>
        /// <param name="itemUploaded"></param>
        /// <returns></returns>
        public CompoundResponse GetCompoundResponseItem(ItemUpload itemUploaded)
        {
            // The response is also kept in _item; "md5" carries the hash computed from the
            // assembled file, not the value the client sent.
            _item = new CompoundResponse
                          {
                              { "id", itemUploaded.FileID },
                              { "filename", itemUploaded.Filename },
                              { "displayname", itemUploaded.Filename },
                              { "size", itemUploaded.Size },
                              { "md5", itemUploaded.Hash }
                          };
            return _item;
        }

        /// <summary>
        /// Multipart provider that stores each part under the file name sent by the client.
        /// </summary>
        public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="path"></param>
            public CustomMultipartFormDataStreamProvider(string path) : base(path) { }

            /// <summary>
            /// Gets the local filename
            /// </summary>
            /// <param name="headers"></param>
            /// <returns></returns>
            public override string GetLocalFileName(System.Net.Http.Headers.HttpContentHeaders headers)
            {
                // Quotes are stripped and Path.GetFileName drops any directory part, so
                // "..\a\b.txt" is stored as "b.txt".
                return Path.GetFileName(headers.ContentDisposition.FileName.Replace("\"", string.Empty));
            }
        }
    }
}
