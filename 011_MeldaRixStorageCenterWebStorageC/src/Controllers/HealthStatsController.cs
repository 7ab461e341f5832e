/*
 * Serves the healthstats.ashx endpoint. The lower-cased op query value picks the operation, and
 * only healthcheck is supported. HealthCheck asks the health service for the advanced status, puts
 * the status, its text, the server name and the dashboard text into a compound response, and
 * formats that in the requested output format. Every outcome, errors and unknown operations
 * included, returns an Ok result, so the state travels in the body rather than in the HTTP status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.BusinessLogic.Enums;
using MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels;
using MeldaRix.StorageCenter.BusinessLogic.Services.HealthService;
using MeldaRix.StorageCenter.Web.StorageCenter.Authentication;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System;
using System.Linq;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Controllers
{
    /// <summary>
    /// Controller to return the storage center's health report.
    /// </summary>
    [ApiController]
    public class HealthStatsController
    {
        private readonly IHttpContextWrapper _httpContext;
        private readonly IHealthService _healthService;
        private readonly ILogger<HealthStatsController> _logger;

        public HealthStatsController(IHttpContextWrapper httpContext, IHealthService healthService, ILogger<HealthStatsController> logger)
        {
            _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
            _healthService = healthService ?? throw new ArgumentNullException(nameof(healthService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        [HttpGet]
        [Route("~/healthstats.ashx")]
        [SCAuthorize("ZoneHash")]
        public IResult Handle()
        {
            // A missing op gives null, which falls to the default branch and reports an empty
            // name; lower-casing lets op=HealthCheck match too.
            string operation = _httpContext.Request.Query["op"].FirstOrDefault()?.ToLower();
            // The format is read once and used for both the body and its content type.
            var outputFormat = ApiHelper.GetOutputFormat();

            switch (operation)
            {
                case "healthcheck":
                    _logger.LogDebug("HealthStats:: processing healthcheck request");
                    return HealthCheck(outputFormat);
                default:
                    _logger.LogDebug("HealthStats:: received an Unsupported request '{Operation}'", operation);
                    return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, "Unsupported operation '" + operation + "'"), ApiHelper.GetContentType(outputFormat));
            }
        }

        /// <summary>
        /// The report goes out as a success while the zone stays online (Healthy or Caution). A
        /// status that takes it offline (Warning, Offline, Disabled) goes out as an error whose
        /// message is the report's status text, with the report as its value.
        /// </summary>
        private IResult HealthCheck(OutputFormat outputFormat)
        {
            AdvancedStatusHealth health = _healthService.GetAdvancedStatusHealth();

            var report = new CompoundResponse();
            // The status is sent as the enum name, for example Healthy, not as its number.
            report.Add("status", health.Status.ToString());
            report.Add("statusString", health.StatusString);
            report.Add("serverName", health.ServerName);
            report.Add("dashboardString", health.DashboardString);

            if (health.Status is HealthStatus.Healthy or HealthStatus.Caution)
            {
                return ApiResult.Ok(ApiHelper.ConvertSuccessMulti(outputFormat, report.ToArray()), ApiHelper.GetContentType(outputFormat));
            }

            // The same four fields travel as ErrorValue, so a client gets the details whether or
            // not the zone is online.
            var error = new ApiError(health.StatusString) { ErrorValue = report };
            return ApiResult.Ok(ApiHelper.ConvertError(outputFormat, error), ApiHelper.GetContentType(outputFormat));
        }
    }
}
