/*
 * Handles one upload request by reading its query parameters into private fields and loading the
 * persisted ThreadedUpload status by upload id. It then either stores one received chunk or
 * finishes the whole file. The methods share state only through these fields, so they must run in
 * order: ParseParameters, ValidateParameters and GetAndValidateUploadJob first, because
 * GetTargetPath, GetFileData and SaveJob all read _job. For a chunk, GetFileData fills _fileData
 * and SaveJob checks, writes and counts it. To finish, GetUploadedFileHash checks the whole-file
 * hash, SaveUploadedFile hands the temp file to DocumentumUtility.Upload, and
 * GetCompoundResponseItem builds the reply and removes the temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using DocumentumConnector.Util;
using Emc.Documentum.Rest.DataModel.V1.Feed;
using Emc.Documentum.Rest.DataModel.V1.Resources;
using Emc.Documentum.Rest.Sample.Client;
using StorageCenter.EncryptionLibrary;
using StorageCenter.Libraries;
using MeldaRix.Api.Common;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using ItemUpload = MeldaRix.Libraries.RemoteStorage.ItemUpload;
using Utils = StorageCenter.EncryptionLibrary.Utils;
using Encryption = StorageCenter.Libraries.Encryption;
using File = System.IO.File;


namespace DocumentumConnector.Uploaders
{
    /// <summary>
    /// The service creates a new instance for every request, so these fields last for one request
    /// only; anything that must outlive it is written through _job.Save or UploadList.
    /// </summary>
    public class ProcessUploadData
    {
        private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();
        private string _computedFinalHash = "";
        private string _finalFilePath;
        private byte[] _fileData;
        /// <summary>
        /// Stays -1 when the filesize parameter is absent; SaveUploadedFile and
        /// GetCompoundResponseItem pass it to UploadList as both the total and the received size.
        /// </summary>
        private long _fileSize = -1;
        private string _hash = "";
        /// <summary>
        /// Null until GetAndValidateUploadJob runs; its constructor reads the upload's status file
        /// from disk.
        /// </summary>
        private ThreadedUpload _job;
        private string _localPath = "";
        private bool _overwrite;

        /// <summary>
        /// Raw id from the query string: GetTargetPath decodes it into _targetPath, while
        /// SaveUploadedFile passes it unchanged to DocumentumUtility.Upload.
        /// </summary>
        private string _parentId = "";
        private CompoundResponse _item;
        private string _targetPath = "";
        private string _tool = "";
        private string _uploadId = "";

        private string finalStatus = "";

        public void SaveJob(HttpRequestMessage request)
        {
            // GetFileData sets _fileData; if it is still null, the request ends with a 500 and
            // nothing is written or counted.
            if (_fileData != null)
            {
                var numBytes = _fileData.Length;
                //if the hash doesn't match the chunk we're sending has become corrupt (this only happens sometimes when dedicated cores are involved)
                var srvHash = CheckHashForInvalidUpload(_fileData, _hash);
                if (srvHash != _hash)
                {
                    const string msg = "Chunk hash mismatch.";
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Unexpected,
                        $"UploadId='{_uploadId}' {msg} Recieved {numBytes} bytes. Query string hash is '{_hash}', calculated hash is '{srvHash}'.");
                    throw new ODataException(HttpStatusCode.InternalServerError, msg);
                }

                // A missing byteOffset becomes -1; a value that is not a number makes long.Parse
                // throw before any checks run.
                var offset = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("byteOffset") == null
                    ? -1
                    : long.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("byteOffset"));

                var index = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index") == null
                    ? -1
                    : int.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("index"));

                // -1 means absent and is allowed, and any other negative value is rejected; when
                // the job's FileSize is known, the chunk must also fit, e.g. FileSize 100 and a
                // 30-byte chunk accept offset 70 but reject 71.
                if (offset < -1 || (offset >= 0 && _job.FileSize > 0 && offset > _job.FileSize - numBytes))
                {
                    throw new ODataException(HttpStatusCode.BadRequest,
                        $"ProcessUploadData: ID='{_uploadId}' Invalid byte offset.");
                }

                // -1 means the index parameter was absent; every value from 0 up is passed on.
                if (index < -1)
                {
                    throw new ODataException(HttpStatusCode.BadRequest,
                        $"ProcessUploadData: ID='{_uploadId}' Invalid chunk index.");
                }

                // Both wrapper calls get offset and index exactly as parsed, -1 included, plus the
                // job's thread count for the running hash.
                var uploadWrapper = new UploadFileWrapper(_job);
                uploadWrapper.UpdateRunningHash(_fileData, offset, index, _job.NumberOfUploadThreads);
                uploadWrapper.WriteBytes(_fileData, offset, index);
                // The count is added only after the bytes are written, and Save persists it
                // because the next request reloads the job from disk rather than from this object.
                _job.BytesReceivedSoFar += numBytes;
                _job.Save();
                UploadList.UpdateUpload(_job.UploadId, _job.BytesReceivedSoFar);
                // Replaces the chunk buffer with an empty array so the large array can be
                // collected while the object is still alive.
                Array.Resize(ref _fileData, 0);
            }
            else
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Null chunk received for UploadId =" + _uploadId);
            }
        }

        public void GetTargetPath()
        {
            // Turns the encrypted parent id into a path; an empty result means no target and ends
            // the request with a 500.
            _targetPath = DocumentumUtility.GetDecryptedCmisIdFromSfId(_parentId);

            if (_targetPath.IsNullOrEmpty())
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "File uploaded with no target id");
            }

            // Ensures a trailing backslash so the file name joins cleanly, e.g. "folderX" plus
            // "a.txt" gives "folderX\a.txt".
            if (!_targetPath.EndsWith("\\"))
            {
                _targetPath += "\\";
            }

            _finalFilePath = _targetPath + _job.Filename;
            // The temp file that the chunks were written into; SaveUploadedFile uploads this file.
            _localPath = _job.TempDir + _job.NewFileName;
        }

        public void ParseParameters(HttpRequestMessage request)
        {
            _parentId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("parentid") ?? "";
            // Unlike the other parameters this one can stay null, because it has no ?? ""
            // fallback.
            _uploadId = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("uploadid");
            _hash = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("hash") ?? "";
            _tool = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("tool") ?? "";
            // A missing filesize gives -1, and a value that is not a number throws
            // FormatException.
            _fileSize = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize") == null ? -1 : long.Parse(HttpUtility.ParseQueryString(request.RequestUri.Query).Get("filesize"));
            // The prefix is always added, so a missing tool gives just "StorageZoneConnector-".
            _tool = "StorageZoneConnector-" + _tool;

            var overwrite = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("overwrite");
            if (!string.IsNullOrEmpty(overwrite))
            {
                overwrite = overwrite.Trim();
                // Only "true" in any letter case or "1", after trimming, turns overwrite on;
                // nothing here turns it back off.
                if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                {
                    _overwrite = true;
                }
            }
        }

        public void ValidateParameters()
        {
            // Any missing or rejected value ends the request with a 500 before the job or any file
            // is touched.
            if (_uploadId == "" || _parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(_uploadId))
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    "ProcessUploadData: ID='" + _uploadId + "' Missing or invalid parameters.");
            }
        }

        public void GetAndValidateUploadJob()
        {
            // The constructor loads the status file; if none exists, Filename is set to "", which
            // marks the id as unknown here. A status file whose stored MD5 does not match makes
            // the constructor throw ApplicationException.
            _job = new ThreadedUpload(_uploadId);

            if (_job.Filename == "")
            {
                throw new ODataException(HttpStatusCode.InternalServerError,
                    $"ProcessUploadData: ID='{_uploadId}' Unrecognized Upload ID.");
            }
        }

        //Private Functions
        private static string CheckHashForInvalidUpload(byte[] fileData, string hash)
        {
            if (!hash.IsNullOrEmpty())
            {
                // MD5 of the whole chunk as a hex string, which SaveJob compares as a string
                // against the hash from the query.
                return Utils.BytesToHex(EncryptionExtensions.GetBytes(Encryption.Wrapper.CreateMD5Object(), fileData));
            }

            return "";
        }
        public byte[] GetFileData(HttpRequestMessage request)
        {
            _fileData = null;
            var fileNames = new List<string>();
            // Multipart bodies are saved to the job's temp directory first and then read back; any
            // other body is read straight into memory.
            if (request.Content.IsMimeMultipartContent())
            {
                string rootPath = _job.TempDir;
                var streamProvider = new CustomMultipartFormDataStreamProvider(rootPath);

                // Runs the multipart read on its own long-running task and blocks until it ends,
                // so the saved parts exist before they are listed.
                Task.Factory.StartNew(() => request.Content.ReadAsMultipartAsync(streamProvider).Result.Contents,
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();

                foreach (MultipartFileData file in streamProvider.FileData)
                {
                    fileNames.Add(Path.GetFileName(file.LocalFileName));
                }

                // Only the first saved part is read. If no file part arrived, the path is just the
                // temp directory, and reading FileInfo.Length throws.
                rootPath = _job.TempDir + fileNames.FirstOrDefault();
                var fileInfo = new FileInfo(rootPath);
                // The length is cast to int, so a chunk must be small enough for a single byte
                // array.
                int fileLength = (int)(fileInfo.Length);
                _fileData = new byte[fileLength];
                var fileStream = new FileStream(rootPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                fileStream.Read(_fileData, 0, fileLength);
                fileStream.Close();
                // The part file is deleted once its bytes are in memory, so only the job's own
                // files remain in the temp directory.
                File.Delete(rootPath);
            }
            else
            {
                request.Content
                    .ReadAsStreamAsync()
                    .ContinueWith(t =>
                    {
                        var stream = t.Result;
                        // Sizing the buffer from stream.Length requires the request stream to
                        // report its length.
                        _fileData = new byte[stream.Length];
                        stream.Read(_fileData, 0, _fileData.Length);
                    })
                    .Wait();
            }
            return _fileData;
        }

        public void GetUploadedFileHash()
        {
            var uploadWrapper = new UploadFileWrapper(_job);
            // Hash of the assembled file from the job's stored data; it is kept in
            // _computedFinalHash even when no check happens.
            var computedHash = uploadWrapper.ComputeFinalHash();

            // This stays empty, so only the computed hash can cause a mismatch. The computed hash
            // is stored either way.
            var calculatedFileHash = "";

            // The check is skipped when the size is unknown or zero, or when the sent hash is
            // empty or "none" in any case; e.g. a sent "abc" against a computed "abd" is logged
            // and throws ApplicationException.
            if (_job.FileSize > 0 && !_job.FileHash.IsNullOrEmpty() && _job.FileHash.ToLower() != "none" && (computedHash != _job.FileHash ||
                (!calculatedFileHash.IsNullOrEmpty() && calculatedFileHash != _job.FileHash)))
            {
                var baseMsg = "File hash does not match.";

                if (computedHash != _job.FileHash)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Unexpected, baseMsg +
                       $" Sent hash was '{_job.FileHash}' but the received file's computed hash is '{computedHash}'.");
                    throw new ApplicationException(baseMsg);
                }

                if (!calculatedFileHash.IsNullOrEmpty() && calculatedFileHash != _job.FileHash)
                {
                    LogManager.WriteLog(LogLevel.Error, LogMessageType.Unexpected, baseMsg +
                       $" Sent hash was '{_job.FileHash}' but the received file's calculated hash is '{calculatedFileHash}'.");
                    throw new ApplicationException(baseMsg);
                }
            }

            // GetUploadedItem reads this value, so it stays "" unless this method has run first.
            _computedFinalHash = computedHash;
        }

        public void GetOverwriteSetting(HttpRequestMessage request)
        {
            // Same rule as in ParseParameters; it can only turn _overwrite on.
            var overwrite = HttpUtility.ParseQueryString(request.RequestUri.Query).Get("overwrite");
            if (!string.IsNullOrEmpty(overwrite))
            {
                overwrite = overwrite.Trim();
                if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                {
                    _overwrite = true;
                }
            }
        }

        public string SaveUploadedFile()
        {
            string documentObjectId = null;
            string errorMsg; // this should not happen; if failed, exception will be throw with message

            // Uploads the local temp file under the job's file name to the parent id and returns
            // the new document object id through documentObjectId.
            if (!DocumentumUtility.Upload(_job.Filename, _parentId, _localPath, out errorMsg, out documentObjectId))
            {
                // On failure the upload is marked finished with an empty status and the temp
                // directory is removed before the 500 is thrown.
                UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, finalStatus);
                NeatUploadUtils.DeleteDirectory(_job.TempDir);

                throw new ODataException(HttpStatusCode.InternalServerError, errorMsg ?? "File data not saved.");
            }

            return documentObjectId;
        }

        public ItemUpload GetUploadedItem(string fileId)
        {
            // Uses _finalFilePath and _computedFinalHash, so GetTargetPath and GetUploadedFileHash
            // must have run first, or the path is null and the hash is "".
            return new ItemUpload(_job.Filename, _job.FileSize, _finalFilePath, _computedFinalHash, fileId, string.Empty);
        }

        public CompoundResponse GetCompoundResponseItem(ItemUpload itemUploaded)
        {
            // The file name goes into both "filename" and "displayname"; "md5" carries the
            // computed final hash.
            _item = new CompoundResponse();
            var _success = "(success)";
            _item.Add("id", itemUploaded.FileID);
            _item.Add("filename", itemUploaded.Filename);
            _item.Add("displayname", itemUploaded.Filename);
            _item.Add("size", itemUploaded.Size);
            _item.Add("md5", itemUploaded.Hash);
            // Records success and deletes the temp directory, so this must be the last step that
            // needs the temp files.
            UploadList.FinishedOneStepUpload(_uploadId, _fileSize, _fileSize, _success);
            NeatUploadUtils.DeleteDirectory(_job.TempDir);
            return _item;
        }

        /// <summary>
        /// Names each saved multipart part so that GetFileData can find it by file name in the
        /// job's temp directory.
        /// </summary>
        public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
        {
            public CustomMultipartFormDataStreamProvider(string path) : base(path) { }
            public override string GetLocalFileName(System.Net.Http.Headers.HttpContentHeaders headers)
            {
                // The part is saved under a unique prefix plus the client's file name with quotes
                // stripped. Path.GetFileName drops any directory parts.
                return Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(headers.ContentDisposition.FileName.Replace("\"", string.Empty));
            }
        }
    }
}
