/*
 * Exposes four v3 HTTP endpoints for the CICO feature, each guarded by the "ZoneHash"
 * CifsAuthorize scheme and the same FeatureFilter settings. Each action makes a single call on
 * ICicoService or ICicoUtility and turns the outcome into an ApiResult. Any exception is caught
 * and returned as a 500 whose body is the exception message, so callers never receive an unhandled
 * error from these actions.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.Web.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class CICOController
    {
        private readonly ICicoService _cicoService;
        private readonly ICicoUtility _cicoUtility;
        private readonly ILogger<CICOController> _logger;

        /// <summary>
        /// Null dependencies fail here, when the controller is built, instead of on the first
        /// request that uses them.
        /// </summary>
        public CICOController(ICicoService cicoService, ICicoUtility cicoUtility, ILogger<CICOController> logger)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        [CifsAuthorize("ZoneHash")]
        [FeatureFilter(false, false, true)]
        [HttpGet]
        [Route("~/v3/CICO/GetHeartbeat")]
        public async Task<IResult> GetHeartBeat()
        {
            try
            {
                // The boolean from RecordHeartbeatAsync picks the response: true gives 200
                // "Success", and false gives 500 with a fixed text rather than an exception
                // message.
                return await _cicoService.RecordHeartbeatAsync()
                    ? ApiResult.Ok("Success")
                    : ApiResult.InternalServerError("CICOService is not reachable");
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack, and only its message goes back to the
                // caller.
                _logger.LogError(ex, message: $"Failed to get heartbeat from CICO service.");
                return ApiResult.InternalServerError(ex.Message);
            }
        }

        [CifsAuthorize("ZoneHash")]
        [FeatureFilter(false, false, true)]
        [HttpPost]
        [Route("~/v3/CICO/ReleaseFileLock")]
        public async Task<IResult> ReleaseFileLock([FromBody] RequestedFile requestedFile)
        {
            try
            {
                // No value comes back from the service, so success means the call finished without
                // throwing.
                await _cicoService.ReleaseLockAsync(requestedFile);
                return ApiResult.Ok("Success");
            }
            catch (Exception ex)
            {
                return ApiResult.InternalServerError(ex.Message);
            }
        }

        [CifsAuthorize("ZoneHash")]
        [FeatureFilter(false, false, true)]
        [HttpPost]
        [Route("~/v3/CICO/CleanUpRequest")]
        public async Task<IResult> CleanUpRequest([FromBody] RequestedFile requestedFile)
        {
            try
            {
                // Only FilePath from the body is used. A non-empty list gives 200: for example,
                // two checked-out files under the path return "Success". An empty list gives 204
                // No Content.
                var files = await _cicoService.GetCheckedOutFiles(requestedFile.FilePath);
                return files.Count > 0
                    ? ApiResult.Ok("Success")
                    : ApiResult.NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"CleanUpRequest - filePath: {requestedFile.FilePath}");
                return ApiResult.InternalServerError(ex.Message);
            }
        }

        [CifsAuthorize("ZoneHash")]
        [FeatureFilter(false, false, true)]
        [HttpGet]
        [Route("~/v3/CICO/RefreshCICOEndpoint")]
        public IResult RefreshCICOEndpoint()
        {
            try
            {
                // Synchronous call: errorMessage is read only when RefreshCICOEndpoint returns
                // false.
                return _cicoUtility.RefreshCICOEndpoint(out var errorMessage)
                    ? ApiResult.Ok("Success")
                    : ApiResult.InternalServerError(errorMessage);
            }
            catch (Exception ex)
            {
                return ApiResult.InternalServerError(ex.Message);
            }
        }
    }
}
