/*
 * Serves the upload-status endpoint behind the ZoneHash scheme. It returns a comma-separated line:
 * upload ID, total bytes, bytes uploaded, a 1/0 completion flag, the upload start time, and the
 * request time, both times as UTC ticks. The ID is HTML-encoded and checked by the injected
 * validator before the upload list is queried.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Filters;
using MeldaRix.StorageCenter.Web.StorageCenter.Authentication;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Linq;
using System.Web;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Controllers
{
    /// <summary>
    /// Controller to return the upload status information.
    /// </summary>
    [ApiController]
    public class UploadStatusController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IInputParameterValidator _inputParameterValidator;

        /// <summary>
        /// Constructor.
        /// </summary>
        public UploadStatusController(IHttpContextWrapper httpContext, IInputParameterValidator inputParameterValidator)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
        }

        /// <summary>
        /// Return the upload status for the specified resumable upload ID.
        /// </summary>
        [HttpGet]
        [Route("~/uploadstatus.ashx")]
        [SCAuthorize("ZoneHash")]
        public IResult GetProgressData()
        {
            ICurrentHttpRequestWrapper request = _httpContext.Request;

            // Taken first, so it records when handling began. It fills both time fields when no
            // upload is found.
            var start_tick = DateTime.Now.ToUniversalTime().Ticks.ToString();
            // The format and content type from "fmt" shape only the error response; success
            // responses pass a null content type.
            var format = ApiHelper.GetOutputFormat(request.Query["fmt"]);
            var contentType = ApiHelper.GetContentType(format);

            // Encoding runs before validation, so the validator sees the encoded form. A missing
            // parameter becomes an empty string.
            string uploadId = HttpUtility.HtmlEncode(request.Query["uploadid"].FirstOrDefault() ?? "");

            // Validate upload ID
            if (!_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                return ApiResult.BadRequest(ApiHelper.ConvertError(format, new ApiError("Invalid Upload ID")), contentType);
            }

            var progressInfo = Libraries.StorageCenter.UploadList.GetUploadInProgressInfo(uploadId);
            if (progressInfo == null)
            {
                // When the upload is unknown, the placeholder line has "null" as the ID, -1 as the
                // total, zeros for progress and completion, and the request ticks in both time
                // fields.
                return ApiResult.Ok($"null,-1,0,0,{start_tick},{start_tick}", null);
            }

            // Completion needs exact equality: 500 of 1000 bytes gives 0, while 1000 of 1000 gives
            // 1, and so does 0 of 0.
            var complete = progressInfo.BytesUploaded == progressInfo.BytesTotal ? 1 : 0;

            // For example, "abc,1000,500,0,<start ticks>,<request ticks>".
            var retMsg = $"{uploadId},{progressInfo.BytesTotal},{progressInfo.BytesUploaded},{complete},{progressInfo.StartTime.ToUniversalTime().Ticks},{start_tick}";

            return ApiResult.Ok(retMsg, null);
        }
    }
}
