/*
 * Serves the streaming upload endpoint, whose parameters arrive in the query string. It confirms
 * that impersonation succeeds, wraps the posted files and builds StreamingUploadParams. It then
 * calls the streamed upload handler with the request URL, total byte count and input stream. The
 * reply depends on Finish: a non-final call answers with "OK" in the requested format or the text
 * "true", and the final call answers with the handler's data entries. An auth failure returns an
 * error body in an Ok result, and other exceptions become a 500 ODataException.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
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
    /// Streaming File Upload Controller (upload_streaming_2.aspx legacy endpoint)
    /// This endpoint permits the upload of files without having to read the file fully into memory somewhere.
    /// (which is default behavior and very bad for large files).
    /// </summary>
    [ApiController]
    public class StreamedFileController
    {
        private const string InvalidAuth = "upload_streaming_2.aspx: Invalid Auth";

        private readonly IHttpContextWrapper _httpContext;
        private readonly IStreamedUploadHandler _uploadHandler;
        private readonly IAuthService _authService;
        private readonly ILogger<StreamedFileController> _logger;

        public StreamedFileController(
            IHttpContextWrapper httpContext,
            IStreamedUploadHandler uploadHandler,
            IAuthService authService,
            ILogger<StreamedFileController> logger)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _uploadHandler = uploadHandler ?? throw new ArgumentNullException(nameof(uploadHandler));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Handles streaming file upload (upload_streaming_2.aspx endpoint)
        /// </summary>
        [CifsAuthorize("Cookie")]
        [Route("~/upload-streaming-2.aspx")]
        [HttpPost]
        public async Task<IResult> Create()
        {
            var httpRequest = _httpContext.Request;
            // Only the first value of each query key is read, and a missing key gives null.
            var uploadRequest = new StreamedFileUploadRequest
            {
                uploadid = httpRequest.Query["uploadid"].FirstOrDefault(),
                parentid = httpRequest.Query["parentid"].FirstOrDefault(),
                tool = httpRequest.Query["tool"].FirstOrDefault(),
                overwrite = httpRequest.Query["overwrite"].FirstOrDefault(),
                finish = httpRequest.Query["finish"].FirstOrDefault(),
                filehash = httpRequest.Query["filehash"].FirstOrDefault(),
                filesize = httpRequest.Query["filesize"].FirstOrDefault(),
                hash = httpRequest.Query["hash"].FirstOrDefault(),
                fmt = httpRequest.Query["fmt"].FirstOrDefault()
            };
            // fmt may be null here, and GetOutputFormat receives it as is.
            var outputFormat = ApiHelper.GetOutputFormat(uploadRequest.fmt);
            var contentType = ApiHelper.GetContentType(outputFormat);

            try
            {
                // The action only logs; an exception from RunImpersonated is treated as failed
                // authentication.
                _authService.RunImpersonated(() =>
                {
                    _logger.LogInformation("Validating impersonation");
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, InvalidAuth);

                return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, new ApiError(ApiErrorCode.Auth_LoginFail, InvalidAuth)),
                                contentType);
            }

            try
            {
                var uploadingFiles = new List<InputFile>();

                // Only length and stream are set on each file; there is no file name, generated id
                // or count limit as on the standard endpoint.
                foreach (var file in await httpRequest.GetFiles())
                {
                    if (file != null)
                    {
                        uploadingFiles.Add(new InputFile
                        {
                            ContentLength = file.Length,
                            FileContent = file.OpenReadStream()
                        });
                    }
                }

                var uploadParams = new StreamingUploadParams
                {
                    UploadId = uploadRequest.uploadid,
                    ParentId = uploadRequest.parentid,
                    Hash = uploadRequest.hash,
                    Tool = uploadRequest.tool,
                    FileHash = uploadRequest.filehash,
                    FileSize = uploadRequest.filesize == null ? -1 : long.Parse(uploadRequest.filesize),
                    Finish = uploadRequest.finish != null && (uploadRequest.finish == "1" || uploadRequest.finish == "true"),
                    Overwrite = IsOverwrite(uploadRequest.overwrite),
                    SkipMD5 = uploadRequest.tool?.ToLower() == "widget" || uploadRequest.filehash?.ToLower() == "none"
                };
            
                // Any supplied hash is overwritten, so tool=widget&filehash=abc reaches the
                // handler with FileHash "none".
                if (uploadParams.SkipMD5)
                {
                    uploadParams.FileHash = "none";
                }
            
                var length = httpRequest.TotalBytes;
                var ct = httpRequest.InputStream;

                var response = await _uploadHandler.HandleUploadData(httpRequest.Url, uploadParams, uploadingFiles, length, ct).ConfigureAwait(false);

                if (response.IsSuccess)
                {
                    // A non-final chunk answers with a short acknowledgement and ignores
                    // response.Data.
                    if (!uploadParams.Finish)
                    {
                        // With fmt given, the reply is "OK" converted to that format; without fmt,
                        // it is the plain text "true" with no content type.
                        if (!string.IsNullOrEmpty(uploadRequest.fmt))
                        {
                            return ApiResult.Ok(ApiHelper.ConvertSuccess(outputFormat, "OK"), contentType);
                        }

                        return ApiResult.Ok("true");
                    }

                    var str = string.Empty;
                    // On the final call with empty Data, str stays empty and an empty body is sent
                    // with the content type, not response.Message.
                    if (response.Data.Any())
                    {
                        foreach (var keyValuePair in response.Data)
                        {
                            str += ApiHelper.ConvertSuccessCompoundArray(outputFormat, keyValuePair.Key, keyValuePair.Value);
                        }
                    }

                    return ApiResult.Ok(str, contentType);
                }

                // A failure with an Error object is encoded in the output format; otherwise the
                // body is the Message prefixed with "ERROR: ".
                if (response.Error != null)
                {
                    return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, response.Error), contentType);
                }

                return ApiResult.Ok("ERROR: " + response.Message);
            }
            catch (Exception ex)
            {
                // Every exception, including a bad filesize, is logged with the URL and rethrown
                // as a 500 carrying its message.
                _logger.LogError(ex, $"An error occurred: {httpRequest.Url}");

                throw new ODataException(
                    HttpStatusCode.InternalServerError,
                    ex.Message,
                    null,
                    default(ExceptionReason));
            }
        }

        /// <summary>
        /// Trims and then accepts "true" in any case, or "1"; for example " TRUE " and " 1 " give
        /// true, while null, "" and "yes" give false.
        /// </summary>
        private bool IsOverwrite(string overwrite)
        {
            if (!string.IsNullOrEmpty(overwrite))
            {
                overwrite = overwrite.Trim();
                if (overwrite.ToLower().Equals("true") || overwrite.Equals("1"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
