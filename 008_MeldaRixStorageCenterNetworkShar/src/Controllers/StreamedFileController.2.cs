/*
 * Handles chunked streaming uploads. It copies nine known query values into a request record,
 * checks impersonation, then builds streaming parameters from those strings and passes them, any
 * form files and the raw request body to the upload handler. Chunks that are not final get a short
 * acknowledgement, while the final chunk returns the handler's compound results in the requested
 * format. Errors after the impersonation check are logged and rethrown as an internal server
 * error.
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
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.Services;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
	[ApiController]
	public class StreamedFileController
	{
		private const string InvalidAuth = "upload_streaming_2.aspx: Invalid Auth";

		private readonly IHttpContextWrapper _httpContext;
		private readonly IStreamedUploadHandler _uploadHandler;
		private readonly IAuthService _authService;
		private readonly ILogger<StreamedFileController> _logger;

		/// <summary>
		/// Constructor for StreamedFile Controller
		/// </summary>
		/// <param name="httpContext">IHttpContextWrapper</param>
		/// <param name="uploadHandler">StreamedUploadHandler</param>
		/// <param name="authService">IAuthService</param>
		/// <param name="logger">ILogger</param>
		public StreamedFileController(IHttpContextWrapper httpContext,
			IStreamedUploadHandler uploadHandler,
			IAuthService authService,
			ILogger<StreamedFileController> logger)
		{
			_httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
			_uploadHandler = uploadHandler ?? throw new ArgumentNullException(nameof(uploadHandler));
			_authService = authService ?? throw new ArgumentNullException(nameof(authService));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		[CifsAuthorize("Cookie"), Route("~/upload-streaming-2.aspx"), HttpPost]
		public async Task<IResult> Create()
		{
			var httpRequest = _httpContext.Request;
			// Each value is the first one given for its key, or null when the key is absent, so
			// the parsing below treats null as unset.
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

			// The format is chosen from fmt before the auth check, so even an auth failure is
			// reported in that format.
			OutputFormat outputFormat = ApiHelper.GetOutputFormat(uploadRequest.fmt);
			string contentType = ApiHelper.GetContentType(outputFormat);

			try
			{
				// A no-op under impersonation tests only that impersonation succeeds; a failure is
				// returned as a NoAccessRights error through an OK result.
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
			try
			{
				var uploadingFiles = new List<InputFile>();
				foreach (IFormFile file in (await httpRequest.GetFiles()))
				{
					if (file != null)
					{
						// Unlike the standard upload, these records carry only the length and
						// content stream, with no name or identifier.
						uploadingFiles.Add(new InputFile()
						{
							ContentLength = file.Length,
							FileContent = file.OpenReadStream()
						});
					}
				}

				// A missing filesize becomes -1, and a non-numeric one makes Int64.Parse throw,
				// which the catch below reports as a 500. finish is true only for exactly "1" or
				// "true", so "TRUE" gives false, while overwrite accepts trimmed text in any case.
				// MD5 is skipped when tool is widget or filehash is none, in any case.
				StreamingUploadParams uploadParams = new()
				{
					UploadId = uploadRequest.uploadid,
					ParentId = uploadRequest.parentid,
					Hash = uploadRequest.hash,
					Tool = uploadRequest.tool,
					FileHash = uploadRequest.filehash,
					FileSize = uploadRequest.filesize == null ? -1 : Int64.Parse(uploadRequest.filesize),
					Finish = uploadRequest.finish == null ? false : (uploadRequest.finish == "1" || uploadRequest.finish == "true"),
					Overwrite = IsOverwrite(uploadRequest.overwrite),
					SkipMD5 = (uploadRequest.tool?.ToLower() == "widget" || uploadRequest.filehash?.ToLower() == "none")
				};

				// When MD5 is skipped because of the tool, filehash is forced to "none", so the
				// handler sees the same marker either way.
				if (uploadParams.SkipMD5)
				{
					uploadParams.FileHash = "none";
				}

				int totalBytes = httpRequest.TotalBytes;
				System.IO.Stream inputStream = httpRequest.InputStream;

				var response = await _uploadHandler.HandleUploadData(httpRequest.Url, uploadParams, uploadingFiles, totalBytes, inputStream)
												   .ConfigureAwait(false);

				if (response.IsSuccess)
				{
					// A successful chunk that is not final returns only an acknowledgement: a
					// formatted OK when fmt was given, else the plain text true.
					if (!uploadParams.Finish)
					{
						if (!String.IsNullOrEmpty(uploadRequest.fmt))
						{
							return ApiResult.Ok(ApiHelper.ConvertSuccess(outputFormat, "OK"), contentType);
						}
						else
						{
							return ApiResult.Ok("true", null);
						}
					}

					// finish==true, so return webapi response
					string returnData = String.Empty;
					// With no data, the body is an empty string but still carries the format's
					// content type.
					if (response.Data.Any())
					{
						foreach (KeyValuePair<string, CompoundResponse[]> compound in response.Data)
						{
							returnData += ApiHelper.ConvertSuccessCompoundArray(outputFormat, compound.Key, compound.Value);
						}
					}
					return ApiResult.Ok(returnData, contentType);
				}
				else if (response.Error != null)
				{
					return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, response.Error), contentType);
				}
				else
				{
					// A failure with no structured error becomes plain text prefixed with ERROR:,
					// with no content type.
					return ApiResult.Ok("ERROR: " + response.Message, null);
				}
			}
			catch (Exception ex)
			{
				// Parse errors and handler exceptions alike are logged with the request URL and
				// rethrown as a 500 with the exception message.
				_logger.LogError(ex, $"An error occurred: {httpRequest.Url}");
				throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
			}
		}

		/// <param name="overwrite">
		/// [Optional, default false] If this argument is set to true, and a file
		/// already exists with the given name in given folder (specified by the parentid argument), then
		/// the file will be overwritten instead of renamed.
		/// </param>
		private bool IsOverwrite(string overwrite)
		{
			// Null or empty means false. Otherwise surrounding whitespace is dropped and true or 1
			// is accepted, so " True " gives true while "yes" or "2" gives false.
			if (!String.IsNullOrEmpty(overwrite))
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
