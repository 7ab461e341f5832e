/*
 * Serves the WOPI ecosystem endpoints, each reachable under both the /wopi and /wopiserver/wopi
 * prefixes. Every action reads a BaseEcoSystemInfo and a log id from HttpContext.Items, which must
 * be filled earlier in the request pipeline. It then builds an operation context tagged with the
 * owner id and an operation name, records metrics, and hands the work to SFToWopiConverter or
 * EcoSystemService. The two async actions set a correlation id on the service's apiHelper before
 * calling the service. Results are returned as JSON, and failures are mapped to 400, 401 or 500
 * responses.
 */
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Models.Requests;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Filters;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using Microsoft.Extensions.Logging;
using MeldaRix.Storage.Wopi.Models.FilesModels;
using System.Linq;
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    /// <summary>
    /// The filter runs around every action in this controller, alongside the request data these
    /// actions read from HttpContext.Items.
    /// </summary>
    [ServiceFilter(typeof(WopiActionFilter))]
    [ApiController]
    public class EcosystemController : ControllerBase
    {
        /// <summary>
        /// Created in the constructor from the domain config rather than injected, so each
        /// controller instance has its own service and apiHelper.
        /// </summary>
        private readonly EcoSystemService _ecoSystemService;
        private readonly IOperationContextService _operationContextService;
        private readonly IConfig _domainConfig;
        private readonly ILogger<EcosystemController> _logger;


        public EcosystemController(IOperationContextService operationContextService, IWopiConfig wopiConfig, ILogger<EcosystemController> logger)
        {
            _operationContextService = operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Reassigning the parameter only null-checks it; the domain config and the service are
            // both derived from it.
            wopiConfig = wopiConfig ?? throw new ArgumentNullException(nameof(wopiConfig));

            _domainConfig = wopiConfig.ToDomainConfig();

            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        /// <summary>
        /// Discovery call that gets info about the 
        /// flags of the service
        /// </summary>

        [HttpGet]
        [Route("~/wopi/ecosystem")]
        [Route("~/wopiserver/wopi/ecosystem")]
        public IResult CheckEcosystem()
        {
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"];
            var logId = (string)HttpContext.Items["LogId"];

            var operationContext = _operationContextService.Get(Request).WithUserId(wopiEcoSystemInfo.OwnerId).WithOperation("CheckEcosystem");
            MetricsUtils.LogDataForMetrics(operationContext);

            // A null conversion result is treated as missing ecosystem data and answered with 401
            // instead of a JSON body.
            WopiEcosystem wopiEcosystem = SFToWopiConverter.CreateWopiEcosystemFromRawEcosystemData(wopiEcoSystemInfo);

            if (wopiEcosystem == null)
            {
                _logger.LogError("wopiEcoSystemInfo is null. logId: " + logId);
                return HttpContext.Unauthorized();
            }

            _logger.LogDebug($"Ecosystem details for logId: {logId} --> " +
                $"SupportsContainers: {wopiEcosystem.SupportsContainers}, " +
                $"OwnerId: {wopiEcoSystemInfo.OwnerId}, " +
                $"MeldaRixUrl: {wopiEcoSystemInfo.MeldaRixUrl}, " +
                $"ZoneId: {wopiEcoSystemInfo.ZoneId}");

            return HttpContext.OkJson(wopiEcosystem);
        }

        /// <summary>
        /// Discovery endpoint that returns the root 
        /// container of the user.
        /// </summary>

        [HttpGet]
        [Route("~/wopi/ecosystem/root_container_pointer")]
        [Route("~/wopiserver/wopi/ecosystem/root_container_pointer")]
        public async Task<IResult> GetRootContainer()
        {
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"];
            var logId = (string)HttpContext.Items["LogId"];

            // Must run before the service call so that requests made through apiHelper carry this
            // request's correlation id.
            _ecoSystemService.apiHelper.SetCorrelationId(wopiEcoSystemInfo?.MeldaRixCorrelationId);

            var operationContext = _operationContextService.Get(Request).WithUserId(wopiEcoSystemInfo.OwnerId).WithOperation("GetRootContainer");
            MetricsUtils.LogDataForMetrics(operationContext);

            ContainerDetails res = await _ecoSystemService.GetRootContainer(wopiEcoSystemInfo, logId);
            return HttpContext.OkJson(res);
        }

        /// <summary>
        /// This call is to get WopiSrcInfo for, WopiSrc, access Token and other MeldaRix information.
        /// </summary>

        [HttpPost]
        [Route("~/wopi/ecosystem")]
        [Route("~/wopiserver/wopi/ecosystem")]
        public async Task<IResult> GetFileWopiSrc()
        {
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"];
            var logId = (string)HttpContext.Items["LogId"];

            _ecoSystemService.apiHelper.SetCorrelationId(wopiEcoSystemInfo?.MeldaRixCorrelationId);

            var operationContext = _operationContextService.Get(Request).WithUserId(wopiEcoSystemInfo.OwnerId).WithOperation("GetFileWopiSrc");

            // A missing header becomes an empty string, which the validator then rejects as blank.
            var xWopiHostNativeFileName = Request.Headers["X-WOPI-HostNativeFileName"].FirstOrDefault() ?? String.Empty;

            // Only the exact, case-sensitive value GET_WOPI_SRC_WITH_ACCESS_TOKEN is accepted; any
            // other value or an absent override gives 400.
            if (string.IsNullOrWhiteSpace(operationContext.WopiOverride) || operationContext.WopiOverride != "GET_WOPI_SRC_WITH_ACCESS_TOKEN")
            {
                _logger.LogError($"X-WOPI-Override is null - GetFileWopiSrc(). X-WOPI-Override: {operationContext.WopiOverride}, logId: {logId}.");
                return HttpContext.BadRequest("X-WOPI-Override was incorrect, not provided, or was empty");
            }

            if (!ValidateXWopiHostNativeFileName(xWopiHostNativeFileName, logId))
            {
                return HttpContext.BadRequest("X-WOPI-HostNativeFileName is invalid or was empty.");
            }

            // Metrics are logged only after both header checks pass, so requests rejected with 400
            // are not counted.
            MetricsUtils.LogDataForMetrics(operationContext);

            WopiSrcInfo wopiSrc = await _ecoSystemService.GetFileWopiSrc(wopiEcoSystemInfo, xWopiHostNativeFileName, logId);

            // A null result from the service is logged with both headers and returned as 500.
            if (wopiSrc != null)
            {
                return HttpContext.OkJson(wopiSrc);
            }

            _logger.LogError($"WopiSrcInfo is null - GetFileWopiSrc(). X-WOPI-Override: {operationContext.WopiOverride}, X-WOPI-HostNativeFileName: {xWopiHostNativeFileName}, logId: {logId}.");
            return HttpContext.InternalServerError();
        }

        /// <summary>
        /// Returns true when the value is non-blank and at least one of five checks accepts it:
        /// share link, preview link, file, folder or stream id.
        /// </summary>
        private bool ValidateXWopiHostNativeFileName(string xWopiHostNativeFileName, string logId)
        {
            if (string.IsNullOrWhiteSpace(xWopiHostNativeFileName))
            {
                _logger.LogError("X-WOPI-HostNativeFileName is null - GetFileWopiSrc(). logId: " + logId + ".");
                return false;
            }

            var shareLinkRegex = new Regex(@"https.*.(\D{2}|\D{3})/(d-s|d/|share).*");
            var previewLinkRegex = new Regex(@"https.*.(\D{2}|\D{3})/(#preview/|e/).*");

            var isShareLinkCorrect = shareLinkRegex.Match(xWopiHostNativeFileName).Success;
            var isPreviewLinkCorrect = previewLinkRegex.Match(xWopiHostNativeFileName).Success;

            // The value is rejected only when neither link pattern matches and the Utils checks
            // for file, folder and stream id all fail.
            if (!isPreviewLinkCorrect && !isShareLinkCorrect && !Utils.IsFile(xWopiHostNativeFileName) && !Utils.IsFolder(xWopiHostNativeFileName) && !Utils.IsStreamID(xWopiHostNativeFileName))
            {
                _logger.LogError($"X-WOPI-HostNativeFileName is invalid - GetFileWopiSrc(). X-WOPI-HostNativeFileName: {xWopiHostNativeFileName}, logId: {logId}.");
                return false;
            }

            return true;
        }
    }
}
