/*
 * Handles one request of a streamed upload. It validates the upload and parent ids, passes the
 * first input file and the request stream to IStreamingUploadService, and turns the returned
 * status into a FileUploadResponse. A received chunk gives plain success. A finished upload
 * publishes the uploaded items through the base class and returns their responses. A failure is
 * mapped to an ApiError chosen by its error code. When the request carries the finish flag, the
 * upload list entry is closed and the temporary directories are removed, whether or not the upload
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Internal;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using NSOnPremiseWrapper = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.NSOnPremise;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public class StreamedUploadHandler : BaseUploadHandler, IStreamedUploadHandler
    {
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly IStreamingUploadService _uploadService;
        private readonly IAuthService _authService;

        public StreamedUploadHandler(
            IStreamingUploadService uploadService,
            IInputParameterValidator inputParameterValidator,
            IAuthService authService,
            IMeldaRixClientFactory meldaRixClientFactory,
            INetworkShareSerializer networkShareSerializer,
            IConnectorEventHandler eventHandler,
            ILogger<StreamedUploadHandler> logger)
            : base(meldaRixClientFactory, networkShareSerializer, eventHandler, logger)
        {
            // Each dependency is checked once here, so the methods below use these fields without
            // null checks.
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Only the first entry of files is forwarded, or null when the list is empty. A validation
        /// failure returns before the try block, so in that case the finish cleanup below does not
        /// run.
        /// </summary>
        public async Task<FileUploadResponse> HandleUploadData(Uri requestUri,
            StreamingUploadParams uploadParams,
            List<BusinessLogic.Uploaders.UploadModels.InputFile> files,
            int totalBytes,
            System.IO.Stream inputStream)
        {
            var parmValidationResult = ValidateParameters(uploadParams.UploadId, uploadParams.ParentId);
            if (!parmValidationResult.IsSuccess) return parmValidationResult;

            // Stays empty unless the service reports Finish, so FinishedOneStepUpload receives
            // "(success)" only for a completed upload and an empty status after failures or
            // exceptions.
            var finalStatus = string.Empty;
            // Declared outside the try block so that finally can reach the job's temp directory;
            // it stays null if UploadFiles throws, which skips the purge.
            StreamingUploadResult uploadResult = null;
            try
            {
                uploadResult = _uploadService.UploadFiles(new StreamingUploadRequest(uploadParams, files.Any() ? files[0] : null, totalBytes, inputStream));
                var response = await WriteResponse(requestUri, uploadResult, uploadParams.UploadId).ConfigureAwait(false);

                if (uploadResult.Status == StreamingUploadStatus.Finish)
                {
                    finalStatus = "(success)";
                }

                // Returning from inside try still runs the finally cleanup before the caller gets
                // the response. Only a ThreadAbortException, whose handler has no return, lets
                // control reach the SuccessResponse after finally.
                return response;
            }

            catch (System.Threading.ThreadAbortException)
            {
                // This is no longer an issue as the context.response.Flush() in uploadfilechunk.aspx
                // has been circumvented by streaming the files.
            }

            catch (ApplicationException ex)
            {
                // ApplicationException is caught ahead of the general handler so that its message
                // gets its own prefix. Both handlers log the exception and return an error
                // response instead of rethrowing.
                Logger.LogError(ex, "upload-streaming-2 :: Application Exception thrown");
                return ErrorResponse($"Error in upload-streaming-2.aspx - '{ex.Message}'");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "upload-streaming-2 :: Exception thrown");
                return ErrorResponse($"Unhandled exception in upload-streaming-2.aspx - '{ex.Message}'");
            }

            finally
            {
                // Cleanup depends only on the finish flag sent with the request, not on the upload
                // status. FileSize is passed for both size arguments.
                if (uploadParams.Finish)
                {
                    UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, finalStatus);

                    #region Purge tempDirs
                    // Both directories are removed only when the service produced a job with a
                    // TempDir.
                    if (uploadResult?.Job?.TempDir != null)
                    {
                        // Do the Delete impersonated with the security context acquired from the authenticated user, after we've finished
                        // needing this for component resource loading authorization check.
                        _authService.RunImpersonated(() =>
                        {
                            return NSOnPremiseWrapper.DeleteDirectory(uploadResult.Job!.TempDir);
                        });
                        // The per-upload directory from ConfigurationWrapper.GetTempDir is deleted
                        // without impersonation.
                        NSOnPremiseWrapper.DeleteDirectory(BusinessLogic.ConfigurationWrapper.GetTempDir(uploadResult.Job.UploadId));
                    }
                    #endregion
                }
            }

            // Let the fileUpload page know that all is well / we are still waiting for more data...
            return SuccessResponse();
        }

        /// <summary>
        /// Fails when uploadId is the empty string, when parentId is null or empty, or when the
        /// injected validator rejects uploadId. The message carries the id and is both logged and
        /// returned as the ApiError.
        /// </summary>
        private FileUploadResponse ValidateParameters(string uploadId, string parentId)
        {
            if (uploadId == "" || parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                var message = $"upload-streaming-2.aspx: ID='{uploadId}' Missing or invalid parameters.";
                Logger.LogError(message);
                return ErrorResponse(message, new Web.Shared.ApiCommon.ApiError(message));
            }

            // The caller only checks IsSuccess on this value and continues; it does not return it.
            return SuccessResponse();
        }

        /// <summary>
        /// ChunkReceived means more data is expected, so it returns bare success. Finish publishes
        /// the uploaded items and returns their compound responses keyed by name. Failed picks an
        /// ApiError by the service's error code.
        /// </summary>
        private async Task<FileUploadResponse> WriteResponse(Uri requestUri, StreamingUploadResult uploadResult, string uploadId)
        {
            switch (uploadResult.Status)
            {
                case StreamingUploadStatus.ChunkReceived:
                    {
                        return SuccessResponse();
                    }
                case StreamingUploadStatus.Finish:
                    {
                        var responses = await PublishUploadFinished(requestUri, uploadResult.ItemsUploaded, uploadResult.FileCount).ConfigureAwait(false);

                        return SuccessResponse(null, responses);
                    }
                case StreamingUploadStatus.Failed:
                    {
                        // Most messages embed the upload id. TargetPathMissing and
                        // ChunkHashMismatch use fixed text, and UnexpectedException and
                        // FileVersionNotAllowed pass the service's ErrorDetails through.
                        switch (uploadResult.Exception.ErrorCode)
                        {
                            case StreamingUploadErrorCode.FileNameMissing:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' FileName is not specified"));

                            case StreamingUploadErrorCode.FileHashMissing:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' Cannot call upload-streaming-2 with finish=1 without having specified the fileHash!"));

                            case StreamingUploadErrorCode.FileSizeMissing:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' Cannot call upload-streaming-2 with finish=1 without having specified the fileSize!"));

                            case StreamingUploadErrorCode.TargetPathMissing:
                                return ErrorResponse(null, new Web.Shared.ApiCommon.ApiError("File uploaded with no target id"));

                            case StreamingUploadErrorCode.UnexpectedException:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' {uploadResult.Exception.ErrorDetails}"));

                            case StreamingUploadErrorCode.NullChunkReceived:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' StorageCenter Error - Null chunk received in upload-streaming-2.aspx."));

                            case StreamingUploadErrorCode.ChunkHashMismatch:
                                return ErrorResponse(null, new Web.Shared.ApiCommon.ApiError("Chunk hash mismatch."));

                            case StreamingUploadErrorCode.NoFilesProcessed:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(
                                                    $"upload-streaming-2.aspx: ID='{uploadId}' No files processed successfully!"));

                            // Only this case and FileVersionNotAllowed set an ApiErrorCode,
                            // Create_AlreadyExists and Edit_AlreadyExists; the other cases build
                            // the ApiError from a message alone.
                            case StreamingUploadErrorCode.FileAlreadyExists:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(Web.Shared.ApiCommon.ApiErrorCode.Create_AlreadyExists,
                                                    $"upload-streaming-2 :: FileData not saved, File already exists in target path"));

                            case StreamingUploadErrorCode.FileVersionNotAllowed:
                                return ErrorResponse(null,
                                                new Web.Shared.ApiCommon.ApiError(Web.Shared.ApiCommon.ApiErrorCode.Edit_AlreadyExists,
                                                    uploadResult.Exception.ErrorDetails));
                        }

                        // An error code not listed above leaves the switch and falls through to
                        // the generic error below.
                        break;
                    }
            }

            // Also reached for any status other than the three handled above.
            return ErrorResponse(null, new Web.Shared.ApiCommon.ApiError("An error occurred"));
        }
    }
}
