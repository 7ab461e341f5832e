/*
 * Serves the WOPI ecosystem endpoints: a GET that reports ecosystem capabilities, a GET that
 * returns the root container pointer, and a POST that turns a host native file name into WopiSrc
 * information. Each action reads the BaseEcoSystemInfo and LogId entries from HttpContext.Items,
 * which the class-level WopiActionFilter is expected to have stored; the casts assume both entries
 * are present. Each action records a metrics entry built from the request's operation context. It
 * then hands the work to the converter or to an EcoSystemService built once per controller
 * instance from the converted configuration, and returns JSON. The two async actions set a
 * correlation id on that service's apiHelper before calling it.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.StorageCenter.Wopi.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Services;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.StorageCenter.Wopi.Context;
using MeldaRix.StorageCenter.Wopi.Security;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MetricsUtils = MeldaRix.Storage.Wopi.Server.BusinessLogic.MetricsUtils;
using LogRedaction = MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.LogRedaction;
using Utils = MeldaRix.Storage.Wopi.Server.BusinessLogic.Utils;

namespace MeldaRix.StorageCenter.Wopi.Controllers
{
    [ServiceFilter(typeof(WopiActionFilter))]
    [WopiTokenFamilyAttribute(WopiTokenFamily.Ecosystem)]
    [ApiController]
    public class EcosystemController : ControllerBase
    {
        /// <summary>
        /// Built in the constructor rather than injected, from the same domain config held in
        /// _domainConfig, so each controller instance has its own service and apiHelper.
        /// </summary>
        private readonly EcoSystemService _ecoSystemService;
        private readonly IOperationContextService _operationContextService;
        private readonly IConfig _domainConfig;

        private readonly ILogger<EcosystemController> _logger;

        public EcosystemController(
            IOperationContextService operationContextService,
            IWopiConfig wopiConfig,
            ILogger<EcosystemController> logger)
        {
            _operationContextService = operationContextService ?? throw new ArgumentNullException(nameof(operationContextService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            if (wopiConfig == null) throw new ArgumentNullException(nameof(wopiConfig));
            _domainConfig = wopiConfig.ToDomainConfig();
            _ecoSystemService = new EcoSystemService(_domainConfig);
        }

        [HttpGet]
        [Route("~/wopi/ecosystem")]
        [Route("~/wopiserver/wopi/ecosystem")]
        public IResult CheckEcosystem()
        {
            // Get wopiEcoSystemInfo sent in by WopiActionFilter
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"]!;
            // LogId is used only to tie this request's log lines together.
            var logId = (string)HttpContext.Items["LogId"]!;

            // Metrics - endpoint hit, API Count 
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                .WithUserId(wopiEcoSystemInfo.OwnerId)
                .WithOperation("CheckEcosystem"));

            // Convert MeldaRix API ecosystem data in WOPI Json spec
            var wopiEcosystem = SFToWopiConverter.CreateWopiEcosystemFromRawEcosystemData(wopiEcoSystemInfo);
            // A null conversion result is answered with 401 Unauthorized, not a server error.
            if (wopiEcosystem == null)
            {
                _logger.LogError("wopiEcoSystemInfo is null. logId: " + logId);
                return HttpContext.Unauthorized();
            }

            // The URL goes through RedactUrl before it is written to the log.
            _logger.LogDebug($"Ecosystem details for logId: {logId} --> " +
                $"SupportsContainers: {wopiEcosystem.SupportsContainers}, " +
                $"OwnerId: {wopiEcoSystemInfo.OwnerId}, " +
                $"MeldaRixUrl: {LogRedaction.RedactUrl(wopiEcoSystemInfo.MeldaRixUrl)}, " +
                $"ZoneId: {wopiEcoSystemInfo.ZoneId}");
            return HttpContext.OkJson(wopiEcosystem);
        }

        [HttpGet]
        [Route("~/wopi/ecosystem/root_container_pointer")]
        [Route("~/wopiserver/wopi/ecosystem/root_container_pointer")]
        public async Task<IResult> GetRootContainer() 
        {
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"]!;
            var logId = (string)HttpContext.Items["LogId"]!;
            // The correlation id is set on the service's apiHelper before GetRootContainer runs so
            // the calls made during it can carry the id.
            _ecoSystemService.apiHelper.SetCorrelationId(wopiEcoSystemInfo?.MeldaRixCorrelationId);

            // Metrics - endpoint hit, API Count 
            MetricsUtils.LogDataForMetrics(_operationContextService.Get(Request)
                .WithUserId(wopiEcoSystemInfo.OwnerId)
                .WithOperation("GetRootContainer"));

            // The service result is returned as JSON without a null check, unlike GetFileWopiSrc.
            var rootContainer = await _ecoSystemService.GetRootContainer(wopiEcoSystemInfo, logId);
            return HttpContext.OkJson(rootContainer);
        }

        [HttpPost]
        [Route("~/wopi/ecosystem")]
        [Route("~/wopiserver/wopi/ecosystem")]
        public async Task<IResult> GetFileWopiSrc()
        {
            var wopiEcoSystemInfo = (BaseEcoSystemInfo)HttpContext.Items["BaseEcoSystemInfo"]!;
            var logId = (string)HttpContext.Items["LogId"]!;
            _ecoSystemService.apiHelper.SetCorrelationId(wopiEcoSystemInfo?.MeldaRixCorrelationId);

            // The operation context is built before validation because its WopiOverride value is
            // checked next. Metrics are logged only once both header checks have passed.
            var operationContext = _operationContextService.Get(Request)
                .WithUserId(wopiEcoSystemInfo.OwnerId)
                .WithOperation("GetFileWopiSrc");

            // A missing header becomes an empty string, which the validator then rejects.
            var wopiHostNativeFileName =
                Request.Headers["X-WOPI-HostNativeFileName"].FirstOrDefault()
                ?? string.Empty;

            // Only the exact value GET_WOPI_SRC_WITH_ACCESS_TOKEN passes; null, empty or any other
            // value gets 400 Bad Request.
            if (string.IsNullOrWhiteSpace(operationContext.WopiOverride) ||
                operationContext.WopiOverride != "GET_WOPI_SRC_WITH_ACCESS_TOKEN")
            {
                _logger.LogError(
                    $"X-WOPI-Override is null - GetFileWopiSrc(). " +
                    $"X-WOPI-Override: {operationContext.WopiOverride}, logId: {logId}.");

                return HttpContext.BadRequest(
                    "X-WOPI-Override was incorrect, not provided, or was empty");
            }

            if (!ValidateXWopiHostNativeFileName(wopiHostNativeFileName, logId))
            {
                return HttpContext.BadRequest(
                    "X-WOPI-HostNativeFileName is invalid or was empty.");
            }

            // Metrics - endpoint hit, API Count 
            MetricsUtils.LogDataForMetrics(operationContext);

            var wopiSrcInfo = await _ecoSystemService.GetFileWopiSrc(
                wopiEcoSystemInfo!,
                wopiHostNativeFileName,
                logId!);

            // A null result from the service is reported as 500.
            if (wopiSrcInfo == null)
            {
                _logger.LogError(
                    $"WopiSrcInfo is null - GetFileWopiSrc(). " +
                    $"X-WOPI-Override: {operationContext.WopiOverride}, logId: {logId}.");

                return HttpContext.InternalServerError();
            }

            return HttpContext.OkJson(wopiSrcInfo);
        }

        /// <summary>
        /// Accepts the name if any one of five checks passes: a SharePoint-style URL, a Teams-style
        /// URL, or the Utils file, folder or stream id checks. Empty or whitespace input fails
        /// first.
        /// </summary>
        private bool ValidateXWopiHostNativeFileName(string xWopiHostNativeFileName, string logId)
        {
            if (string.IsNullOrWhiteSpace(xWopiHostNativeFileName))
            {
                _logger.LogError("X-WOPI-HostNativeFileName is null - GetFileWopiSrc(). " +
                   "logId: " + logId + ".");
                return false;
            }

            var isSharePoint = new System.Text.RegularExpressions.
                    Regex(@"https.*.(\D{2}|\D{3})/(d-s|d/|share).*").Match(xWopiHostNativeFileName).Success;

            var isTeams = new System.Text.RegularExpressions.
                    Regex(@"https.*.(\D{2}|\D{3})/(#preview/|e/).*").Match(xWopiHostNativeFileName).Success;

            // Only when neither URL pattern matches are the name-based Utils checks relied on.
            // Failing all of them logs an error and returns false.
            if (!isTeams && !isSharePoint && !Utils.IsFile(xWopiHostNativeFileName)
                    && !Utils.IsFolder(xWopiHostNativeFileName)
                    && !Utils.IsStreamID(xWopiHostNativeFileName))
            {
                _logger.LogError("X-WOPI-HostNativeFileName is invalid - GetFileWopiSrc(). " +
                   "logId: " + logId + ".");
                return false;
            }

            return true;
        }
    }
}
