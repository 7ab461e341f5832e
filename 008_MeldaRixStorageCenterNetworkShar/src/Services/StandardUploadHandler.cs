/*
 * Handles a one-step upload request. It first checks the upload and parent ids and resolves the
 * target folder from the parent id. Writing the files is then handed to the upload service, and
 * its result becomes a success or error FileUploadResponse. Whatever the outcome, the upload list
 * is told the upload finished, with the byte total and status text gathered so far.
 */
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public class StandardUploadHandler : BaseUploadHandler, IStandardUploadHandler
    {
        /// <summary>
        /// These messages are both logged and returned to the client as the error text.
        /// </summary>
        private const string MissingParentId = "Upload.aspx: Missing parentId parameter.";
        private const string InvalidUploadId = "Upload.aspx: Missing or invalid uploadId parameter.";
        private const string InvalidParentPath = "Upload.aspx: Could not resolve the target path from parent id";
        private const string FileAlreadyExistsError = "Upload.aspx: FileData not saved, File already exists in target path";
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly IUploadService _uploadService;

        public StandardUploadHandler(IUploadService uploadService,
            IInputParameterValidator inputParameterValidator,
            IMeldaRixClientFactory meldaRixClientFactory,
            INetworkShareSerializer networkShareSerializer,
            IConnectorEventHandler eventHandler,
            ILogger<StandardUploadHandler> logger) : base(meldaRixClientFactory, networkShareSerializer, eventHandler, logger)
        {
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
        }

        public async Task<FileUploadResponse> HandleUploadData(Uri requestUri, 
            UploadParams uploadParams, 
            System.Collections.Generic.List<BusinessLogic.Uploaders.UploadModels.InputFile> files, 
            int totalBytes, 
            Stream inputStream)
        {
            // Validation returns a full response object; only when IsSuccess is false is it passed
            // straight back to the caller.
            FileUploadResponse error = ValidateParameters(uploadParams.UploadId, uploadParams.ParentId);
            if (!error.IsSuccess)
            {
                return error;
            }

            // An empty result means the parent id could not be resolved to a folder.
            string targetPath = GetTargetPath(uploadParams.ParentId);
            if (targetPath.IsNullOrEmpty())
            {
                Logger.LogError(InvalidParentPath);
                return ErrorResponse(null, new ApiError(InvalidParentPath));
            }

            // Declared outside the try so the finally block can report them on every exit path;
            // they stay empty and 0 when the upload fails early.
            string finalStatus = string.Empty;
            long statusBytesUploaded = 0;
            try
            {
                var result = _uploadService.UploadFiles(new UploadRequest
                {
                    UploadParams = uploadParams,
                    FileControls = files,
                    TargetPath = targetPath,
                    TotalBytes = totalBytes,
                    InputStream = inputStream
                });
                // An existing file yields an error with the Create_AlreadyExists code instead of
                // overwriting it.
                if (result.Status == UploadStatus.FileAlreadyExists)
                {
                    Logger.LogError(FileAlreadyExistsError);
                    return ErrorResponse(null, new ApiError(ApiErrorCode.Create_AlreadyExists, FileAlreadyExistsError));
                }

                // Builds the status text, for example 1 gives "(1 file)" and 3 gives "(3 files)";
                // 0 gives "(0 files)" and is then rejected below.
                finalStatus = $"({result.FileCount} file{(result.FileCount == 1 ? "" : "s")})";
                Logger.LogDebug($"upload.aspx: ID='{uploadParams.UploadId}', FileCount={result.FileCount}");
                if (result.FileCount == 0)
                {
                    string strError = "upload.aspx: ID='" + uploadParams.UploadId + "' No files were received!";
                    Logger.LogError(strError);
                    return ErrorResponse(null, new ApiError(strError));
                }

                // The Files keys are used as paths on disk and their lengths are summed. A file
                // that cannot be read is skipped by the empty catch and adds nothing to the total.
                foreach (string file in result.Files.Keys)
                {
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        statusBytesUploaded += fileInfo.Length;
                    }
                    catch
                    {
                    }
                }

                // Only when an output format is requested is the finished upload published and the
                // item list returned; otherwise the reply is the plain text "OK".
                if (!string.IsNullOrEmpty(uploadParams.OutputFormat))
                {
                    var responseObject = new CompoundResponse
                            {
                                { "uploadid", uploadParams.UploadId }
                            };
                    if (!uploadParams.ParentId.IsNullOrEmpty())
                    {
                        responseObject.Add("parentid", uploadParams.ParentId);
                    }
                    var items = await PublishUploadFinished(requestUri, result.ItemsUploaded, result.FileCount).ConfigureAwait(false);
                    return SuccessResponse(null, items);
                }
                else
                {
                    return SuccessResponse("OK", null);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"upload.aspx :: Exception thrown");
                return ErrorResponse(null, new ApiError(ex.Message));
            }
            finally
            {
                // The finally block runs on the early returns inside the try as well. An
                // already-existing file or zero received files are therefore still recorded as
                // finished, with 0 bytes.
                if ((uploadParams.UploadId ?? "") != "")
                {
                    Libraries.StorageCenter.UploadList.FinishedOneStepUpload(uploadParams.UploadId, statusBytesUploaded, statusBytesUploaded, finalStatus);
                }
            }

            // Reached only when a ThreadAbortException was caught, since every other path inside
            // the try returns.
            return SuccessResponse(null, null); // ODataClient expects a 200 status code
        }

        private FileUploadResponse ValidateParameters(string uploadId, string parentId)
        {
            // The parent id is checked first, so a request missing both ids reports the missing
            // parent.
            if (parentId.IsNullOrEmpty())
            {
                Logger.LogError(MissingParentId);
                return ErrorResponse(null, new ApiError(MissingParentId));
            }

            if (uploadId == "" || !_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                Logger.LogError(InvalidUploadId);
                return ErrorResponse(null, new ApiError(InvalidUploadId));
            }

            return SuccessResponse(null, null);
        }

        private string GetTargetPath(string parentId)
        {
            // The backslash is added only to a non-empty path, so an unresolved parent still comes
            // back empty for the caller to detect.
            string targetPath = FileUtility.GetDecryptedFolderPathById(parentId);
            if (!targetPath.IsNullOrEmpty() && !targetPath.EndsWith("\\"))
                targetPath += "\\";
            return targetPath;
        }
    }
}
