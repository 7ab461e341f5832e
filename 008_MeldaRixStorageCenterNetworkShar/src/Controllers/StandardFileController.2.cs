/*
 * Handles form-based uploads posted to upload.aspx. It reads upload parameters from the current
 * request, picks an output format and content type from them, and confirms the caller can be
 * impersonated before it touches any file. Posted form files become InputFile records with fresh
 * identifiers, capped in count, and go with the raw request body to the upload handler. The
 * handler's result is turned into a response body in the chosen format. Failures after the
 * impersonation check are logged and rethrown as an internal server error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders;
using MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
	[ApiController]
	public class StandardFileController
	{
		private const int UploadingFilesLimit = 11; // there are 10 upload boxes on Dropzone side and upload.aspx adds a dummy one

		private const string InvalidAuth = "Upload.aspx: Invalid Auth";

		private readonly IHttpContextWrapper _httpContext;
		private readonly IStandardUploadHandler _uploadHandler;
		private readonly IUploadUtils _uploadUtils;
		private readonly IAuthService _authService;
		private readonly ILogger<StandardFileController> _logger;
		
		/// <summary>
		/// Constructor for StandardFile Controller
		/// </summary>
		/// <param name="httpContext">IHttpContextWrapper</param>
		/// <param name="uploadHandler">StandardUploadHandler</param>
		/// <param name="uploadUtils">UploadUtils</param>
		/// <param name="authService">IAuthService</param>
		/// <param name="logger">ILogger</param>
		public StandardFileController(IHttpContextWrapper httpContext,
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


		[CifsAuthorize("Cookie"), Route("~/upload.aspx"), HttpPost]
		public async Task<IResult> Create()
		{
			var uploadParams = UploadLogic.GetUploadParams(_uploadUtils.GetUploadParamsFromCurrentHttpContext());

			OutputFormat outputFormat = ApiHelper.GetOutputFormat(uploadParams.OutputFormat);
			string contentType = ApiHelper.GetContentType(outputFormat);

			try
			{
				// A no-op runs under impersonation only to test that impersonation works; any
				// exception becomes a NoAccessRights error in the requested format, returned
				// through an OK result rather than an error status.
				_authService.RunImpersonated(() =>
				{
					_logger.LogInformation("Validating impersonation");
				});
			}
			catch (Exception e)
			{
				_logger.LogError(e, InvalidAuth);
				return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, new ApiError(ApiErrorCode.NoAccessRights, InvalidAuth)), contentType);
			}

			var httpRequest = _httpContext.Request;

			try
			{
				var uploadingFiles = new List<InputFile>();
				// Null entries in the form file list are skipped, and each kept file's read stream
				// is opened here and handed on in the record.
				foreach (IFormFile file in (await httpRequest.GetFiles()))
				{
					if (file != null)
					{
						// MeldaRixFileId is "fi" plus a GUID with its first two characters
						// removed, so it stays 36 characters long.
						uploadingFiles.Add(new InputFile()
						{
							ContentLength = file.Length,
							FileContent = file.OpenReadStream(),
							FileName = file.FileName,
							HasFile = true,
							MeldaRixFileId = "fi" + Guid.NewGuid().ToString().Substring(2)
						});
					}
				}

				// The count is checked only after every stream is opened, so 11 files pass and 12
				// are rejected; the exception is caught below and reported as an internal server
				// error.
				if (uploadingFiles.Count > UploadingFilesLimit)
				{
					throw new UploadFilesLimitException("Too many files");
				}

				int totalBytes = httpRequest.TotalBytes;
				System.IO.Stream inputStream = httpRequest.InputStream;

				// The handler gets both the parsed file records and the raw body stream with its
				// byte count.
				var response = await _uploadHandler.HandleUploadData(httpRequest.Url, uploadParams, uploadingFiles, totalBytes, inputStream)
												   .ConfigureAwait(false);

				if (response.IsSuccess)
				{
					string returnData = string.Empty;

					// should only be one compound per file uploaded, there should never be 0 files comming in...
					if (response.Data.Any())
					{
						// Each key of the result dictionary adds one converted block, and the
						// blocks are concatenated in enumeration order into a single body.
						foreach (KeyValuePair<string, CompoundResponse[]> compound in response.Data)
						{
							returnData += ApiHelper.ConvertSuccessCompoundArray(outputFormat, compound.Key, compound.Value);
						}

						return ApiResult.Ok(returnData, contentType);
					}
					else
					{
						// A success with no data returns the handler's message as is, with no
						// content type.
						return ApiResult.Ok(response.Message, null);
					}
				}
				else if (response.Error != null)
				{
					return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, response.Error), contentType);
				}
				else
				{
					// A failure with no structured error falls back to plain text prefixed with
					// ERROR: and no content type.
					return ApiResult.Ok("ERROR: " + response.Message, null);
				}
			}
			catch (Exception ex)
			{
				// Any failure in this block, including the file-limit exception, is logged with
				// the request URL and surfaced as a 500 carrying the exception message.
				_logger.LogError(ex, $"An error occurred: {httpRequest.Url}");
				throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
			}
		}
	}
}
