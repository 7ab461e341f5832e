/*
 * Serves the multipart upload endpoint. It reads upload parameters from the current request and
 * confirms that impersonation succeeds. It then wraps each posted file as an InputFile with a
 * generated id and hands them to the standard upload handler with the request URL, total byte
 * count and input stream. The handler's response becomes a body in the requested output format. An
 * auth failure is reported as an error body inside an Ok result, while any later exception is
 * logged and rethrown as a 500 ODataException.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ApiControllerAttribute = Microsoft.AspNetCore.Mvc.ApiControllerAttribute;
using HttpPostAttribute = Microsoft.AspNetCore.Mvc.HttpPostAttribute;
using RouteAttribute = Microsoft.AspNetCore.Mvc.RouteAttribute;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    /// <summary>
    /// Standard File Upload Controller (upload.aspx legacy endpoint)
    /// </summary>
    [ApiController]
    public class StandardFileController
    {
        /// <summary>
        /// The check is strictly greater-than, so 11 files are accepted and 12 are rejected.
        /// </summary>
        private const int UploadingFilesLimit = 11;
        private const string InvalidAuth = "Upload.aspx: Invalid Auth";

        private readonly IHttpContextWrapper _httpContext;
        private readonly IStandardUploadHandler _uploadHandler;
        private readonly IUploadUtils _uploadUtils;
        private readonly IAuthService _authService;
        private readonly ILogger<StandardFileController> _logger;

        public StandardFileController(
            IHttpContextWrapper httpContext,
            IStandardUploadHandler uploadHandler,
            IUploadUtils uploadUtils,
            IAuthService authService,
            ILogger<StandardFileController> logger)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _uploadHandler = uploadHandler ?? throw new ArgumentNullException(nameof(uploadHandler));
            _uploadUtils = uploadUtils ?? throw new ArgumentNullException(nameof(uploadUtils));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Handles file upload (upload.aspx endpoint)
        /// </summary>
        [CifsAuthorize("Cookie")]
        [Route("~/upload.aspx")]
        [HttpPost]
        public async Task<IResult> Create()
        {
            // Output format and content type are fixed before the auth check, so even the auth
            // error body uses the caller's requested format.
            var uploadParams = UploadLogic.GetUploadParams(_uploadUtils.GetUploadParamsFromCurrentHttpContext());
            var outputFormat = ApiHelper.GetOutputFormat(uploadParams.OutputFormat);
            var contentType = ApiHelper.GetContentType(outputFormat);

            try
            {
                // The action only logs; the call exists to see whether RunImpersonated throws, and
                // any exception counts as an auth failure.
                _authService.RunImpersonated(() =>
                {
                    _logger.LogInformation("Validating impersonation");
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, InvalidAuth);

                // The auth failure is returned as an Ok result carrying an Auth_LoginFail error
                // encoded in the output format, not as a 401.
                return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, new ApiError(ApiErrorCode.Auth_LoginFail, InvalidAuth)),
                                contentType);
            }

            var httpRequest = _httpContext.Request;

            try
            {
                var uploadingFiles = new List<InputFile>();

                foreach (var file in await httpRequest.GetFiles())
                {
                    // Null entries from GetFiles are skipped and do not count toward the limit.
                    if (file != null)
                    {
                        uploadingFiles.Add(new InputFile
                        {
                            ContentLength = file.Length,
                            FileContent = file.OpenReadStream(),
                            FileName = file.FileName,
                            HasFile = true,
                            MeldaRixFileId = "fi" + Guid.NewGuid().ToString().Substring(2)
                        });
                    }
                }

                // This throw is inside the try, so the caller sees a 500 ODataException whose
                // message is "Too many files".
                if (uploadingFiles.Count > UploadingFilesLimit)
                {
                    throw new UploadFilesLimitException("Too many files");
                }

                var length = httpRequest.TotalBytes;
                // ct holds the request's InputStream and is passed as the handler's last argument.
                var ct = httpRequest.InputStream;

                var response = await _uploadHandler.HandleUploadData(httpRequest.Url, uploadParams, uploadingFiles, length, ct).ConfigureAwait(false);
           
                if (response.IsSuccess)
                {
                    var str = string.Empty;
                    // With a non-empty Data, every entry is converted and concatenated into one
                    // body sent with the content type. With empty Data, the plain Message is
                    // returned without that content type.
                    if (response.Data.Any())
                    {
                        foreach (var keyValuePair in response.Data)
                        {
                            str += ApiHelper.ConvertSuccessCompoundArray(outputFormat, keyValuePair.Key, keyValuePair.Value);
                        }

                        return ApiResult.Ok(str, contentType);
                    }

                    return ApiResult.Ok(response.Message);
                }

                // A failure with an Error object is encoded in the output format; without one, the
                // body is the Message prefixed with "ERROR: ".
                if (response.Error != null)
                {
                    return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, response.Error), contentType);
                }

                return ApiResult.Ok("ERROR: " + response.Message);
            }
            catch (Exception ex)
            {
                // Every exception here, including the file-limit one, is logged with the request
                // URL and rethrown as a 500 carrying the original message.
                _logger.LogError(ex, $"An error occurred: {httpRequest.Url}");

                throw new ODataException(
                    HttpStatusCode.InternalServerError,
                    ex.Message,
                    null,
                    default(ExceptionReason));
            }
        }
    }
}
