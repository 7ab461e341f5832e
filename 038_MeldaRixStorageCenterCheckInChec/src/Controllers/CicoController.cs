/*
 * Serves the POST endpoints that lock, unlock and list file locks. Every action follows the same
 * path: it gets the zone secret from the on-premise wrapper, has the request validator check the
 * request against it and return the decoded payload, then hands that payload to the CICO manager.
 * Every outcome goes back through ApiResult.OkJson, so a failure arrives as Success = false with a
 * message rather than as an error status. Exceptions are caught, their details are logged, and the
 * caller sees only a generic message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.CheckInCheckOutService.Services;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Enums;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Controllers
{
	[ApiController]
	public class CicoController : ControllerBase
	{
		private readonly IRequestValidator _requestValidator;
		private readonly IOnPremiseWrapper _onPremise;
		private readonly ICicoManager _cicoManager;
		private readonly IAuthService _authService;
		private readonly ILogger<CicoController> _logger;

		public CicoController(
			IRequestValidator requestValidator,
			IOnPremiseWrapper onPremise,
			ICicoManager cicoManager,
			IAuthService authService,
			ILogger<CicoController> logger)
		{
			_requestValidator = requestValidator ?? throw new ArgumentNullException(nameof(requestValidator));
			_onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
			_cicoManager = cicoManager ?? throw new ArgumentNullException(nameof(cicoManager));
			_authService = authService ?? throw new ArgumentNullException(nameof(authService));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		[Authorize]
		[HttpPost]
		[Route("~/cico/LockFile")]
		public IResult LockFile([FromBody] Request request)
		{
            // Success starts true and is only changed on a failure path, so each failure branch
            // below must set it to false explicitly.
            var res = new Response<LockedFileInfo>() { Success = true };
            // This is declared outside the try so the catch can log the path. It is still null if
            // validation throws, which is why the catch uses ?.
            CicoRequestsPayload requestPayload = null;

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				// Validation runs before anything else. An invalid request throws here and reaches
				// the catch, which returns the generic message.
				requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

				_logger.LogInformation($"{nameof(LockFile)} enter. FilePath: {requestPayload.FilePath}. TemporaryOperation: {requestPayload.TemporaryOperation}");

				// The RequestedFile is built inside RunImpersonated with a null second argument.
				// UnlockFileWithServiceAccount, by contrast, builds it directly with an explicit
				// owner.
				var requestedFile = _authService.RunImpersonated(() => new RequestedFile()
				{
					FilePath = requestPayload.FilePath,
					SFUserId = requestPayload.SFUserId,
					OldFilePath = requestPayload.OldFilePath

				}, null);

				// A null mapping means the lock was refused. errorMsg then holds the reason, which
				// is returned to the caller unchanged.
				var fileMapping = _cicoManager.LockFile(requestedFile, requestPayload.TemporaryOperation, out var errorMsg);
                if (fileMapping == null)
                {
                    res.Success = false;
                    res.ErrorMessage = errorMsg;
                    _logger.LogWarning("FilePath : " + requestPayload.FilePath + ". Message : " +res.ErrorMessage);
                    return ApiResult.OkJson(res);
                }

				// Copies the stored mapping into the response DTO: full path, lock time, SF user
				// id and lock owner.
				res.Data = new LockedFileInfo()
				{
					FilePath = fileMapping.GetFullPath,
					LockedTime = fileMapping.LockedTime,
					UserId = fileMapping.SFUserId,
					UserName = fileMapping.LockOwner
				};
				_logger.LogInformation("File locked. FilePath : " + requestPayload.FilePath);
			}
			catch (Exception ex)
			{
                res.Success = false;
                res.ErrorMessage = "An error occurred";
				_logger.LogError(ex, "Exception occurred. FilePath: " + requestPayload?.FilePath);
			}
			return ApiResult.OkJson(res);
		}

		[Authorize]
		[HttpPost]
		[Route("~/cico/UnlockFile")]
		public IResult UnlockFile([FromBody] Request request)
		{
            _logger.LogDebug("Enter");
            var response = new Response<bool>() { Success = true};
            CicoRequestsPayload requestPayload = null;

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

				_logger.LogInformation($"Enter. FilePath: {requestPayload.FilePath}, TemporaryOperation: {requestPayload.TemporaryOperation}");

				// Only FilePath is set for an unlock. SFUserId and OldFilePath keep their
				// defaults.
				var requestedFile = _authService.RunImpersonated(() => new RequestedFile()
				{
					FilePath = requestPayload.FilePath
				}, null);

				// When the lock can't be released, UnlockFile returns false and puts the reason in
				// msg. That reason becomes the response's ErrorMessage.
				if (_cicoManager.UnlockFile(requestedFile, requestPayload.TemporaryOperation, out var msg))
				{
					_logger.LogInformation("File unlocked, FilePath : " + requestPayload.FilePath);
				}
				else
				{
                    response.Success = false;
                    response.ErrorMessage = msg;

                    _logger.LogWarning("FilePath:" + requestPayload.FilePath + ", " + response.ErrorMessage);
                }
			}
			catch (Exception ex)
			{
                response.Success = false;
                response.ErrorMessage = "An error occurred";

				_logger.LogError(ex, "Exception occurred, FilePath:" + requestPayload?.FilePath);
			}

			_logger.LogDebug("Exit");
            return ApiResult.OkJson(response);
        }

		/// <summary>
		/// Because of [ApiController], the complex Request parameter is bound from the body even
		/// without [FromBody].
		/// </summary>
		[Authorize]
		[HttpPost]
		[Route("~/cico/GetCheckedOutFiles")]
		public IResult GetCheckedOutFiles(Request request)
		{
			_logger.LogDebug("Enter");
            var response = new Response<Dictionary<string, LockedFileInfo>>() { Success = true };

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				var requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

				_logger.LogDebug("ParentFolder: " + requestPayload.ParentPath);

				// The manager's dictionary of locks under ParentPath is passed straight through as
				// Data.
				response.Data = _cicoManager.GetListOfLockedFile(requestPayload.ParentPath);
			}
			catch (Exception ex)
			{
                response.Success = false;
                response.ErrorMessage = "An error occurred";

				_logger.LogError(ex, "Exception occurred");
			}

			_logger.LogDebug("Exit");
            return ApiResult.OkJson(response);
        }

		[Authorize]
		[HttpPost]
		[Route("~/cico/GetLockedFileInfo")]
		public IResult GetLockedFileInfo(Request request)
		{
            _logger.LogDebug("Enter");
            var res = new Response<LockedFileInfo>() { Success = true };
            CicoRequestsPayload requestPayload = null;

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

				_logger.LogInformation("Enter. FilePath: " + requestPayload.FilePath);

				var data = _cicoManager.GetLockFile(requestPayload.FilePath);
                // A null result is reported as "File not locked" rather than as an exception.
                if(data is null)
                {
                    res.Success = false;
                    res.ErrorMessage = "File not locked";
                    _logger.LogWarning("FilePath : " + requestPayload.FilePath + ", Message : " + res.ErrorMessage);
                    return ApiResult.OkJson(res);
                }

				res.Data = data;
			}
			catch (Exception ex)
			{
                res.Success = false;
                res.ErrorMessage = "An error occurred";
				_logger.LogError(ex, "GetLockFileInfo: Exception occurred, FilePath:" + requestPayload?.FilePath);
			}
			return ApiResult.OkJson(res);
		}

		[Authorize]
		[HttpPost]
		[Route("~/cico/UnlockFileWithServiceAccount")]
		public IResult UnlockFileWithServiceAccount(Request request)
		{
			// Unlike UnlockFile, this action takes the owner from the payload, uses no
			// impersonation, and always sends false as the temporary-operation flag.
			_logger.LogDebug("Enter");
            var response = new Response<bool>() { Success = true };
            CicoRequestsPayload requestPayload = null;

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

				_logger.LogInformation("Enter. FilePath: " + requestPayload.FilePath + ", Owner: " + requestPayload.Owner);

				// validate arguments.
				if (string.IsNullOrEmpty(requestPayload.FilePath) || string.IsNullOrEmpty(requestPayload.Owner))
				{
					response.Success = false;
					response.ErrorMessage = "Null or Invalid arguments";
					_logger.LogError(response.ErrorMessage);
					return ApiResult.OkJson(response);
				}

				// The owner from the payload is given to RequestedFile directly, so the unlock
				// acts on that owner's behalf.
				var requestedFile = new RequestedFile(requestPayload.Owner) { FilePath = requestPayload.FilePath };
                if (_cicoManager.UnlockFile(requestedFile, false, out string msg))
                {
                    _logger.LogInformation("File unlocked, FilePath : " + requestPayload.FilePath);
                }
				else
				{
					response.Success = false;
					response.ErrorMessage = msg;

					_logger.LogWarning("FilePath:" + requestPayload.FilePath + ", Could not unlock file: " + response.ErrorMessage);
				}
			}
			catch (Exception ex)
			{
                response.Success = false;
                response.ErrorMessage = "An error occurred";

				_logger.LogError(ex, "Exception occurred, FilePath:" + requestPayload?.FilePath);
			}

            return ApiResult.OkJson(response);
        }

		[Authorize]
		[HttpPost]
		[Route("~/cico/ReleaseLocksForFolderOps")]
		public IResult ReleaseLocksForFolderOps([FromBody] Request request)
		{
			_logger.LogDebug("Enter");
            var response = new Response<Dictionary<string, LockedFileInfo>>() {Success = true};

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				var requestPayload = _requestValidator.ValidateAndFetchPayload(request, zoneSecret);

                // The requesting user comes from the authenticated HTTP principal, not from the
                // payload. It may be null when the identity has no name.
                var reqUser = HttpContext.User?.Identity?.Name;
				
				_logger.LogDebug("ParentFolder: " + requestPayload.ParentPath + " , Requested by user: " + reqUser);

				// The manager signals failure by returning null and setting the out status code.
				// The branch below uses that code to choose the message.
				Dictionary<string, LockedFileInfo> fileMappings = _cicoManager.ReleaseLocksForFolderOps(
					requestPayload.ParentPath, reqUser, out CicoStatusCode releaseLocksResponse);
					
				if(fileMappings == null)
				{
					response.Success = false;
					// Only a permission failure also sets CicoStatusCode on the response, which
					// lets callers tell it apart from other release failures.
					if(releaseLocksResponse == CicoStatusCode.ReleaseLocksPermissionDenied)
					{
						response.CicoStatusCode = CicoStatusCode.ReleaseLocksPermissionDenied;
						response.ErrorMessage = "Could not verify that all file-locks in the folder " + requestPayload.ParentPath + " are held by " + reqUser;
					}
					else
					{
						response.ErrorMessage = "Could not release locks";
					}
					_logger.LogError("Could not release locks for folder " + requestPayload.ParentPath + " , Error: " + response.ErrorMessage);
				}
                else
				{
					response.Data = fileMappings;
				}
			}
			catch (Exception ex)
			{
				response.Success = false;
				response.ErrorMessage = "An error occurred";
				_logger.LogError(ex, "Exception occurred");
			}

			_logger.LogDebug("Exit");
			return ApiResult.OkJson(response);
		}

		[Authorize]
		[HttpPost]
		[Route("~/cico/IsAlive")]
		public IResult IsAlive([FromBody] Request request)
		{
			// Data stays true throughout. Success turns false only if the request fails validation
			// against the zone secret, so the call also checks the caller's request.
			_logger.LogDebug("Enter");
			var response = new Response<bool>() { Success = true, Data = true };

			try
			{
				var zoneSecret = _onPremise.GetZoneSecret();
				_requestValidator.ValidateAndFetchPayload(request, zoneSecret);
			}
			catch (Exception ex)
			{
				response.Success = false;
				response.ErrorMessage = "An error occurred";
				_logger.LogError(ex, "Exception occurred");
			}

			_logger.LogDebug("Exit");
			return ApiResult.OkJson(response);
		}
	}
}
