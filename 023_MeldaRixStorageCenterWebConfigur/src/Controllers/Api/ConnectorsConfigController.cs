/*
 * Reads and saves the connectors configuration kept by the configuration service, behind
 * ConfigServiceAuthentication and under both the bare controller route and named sub-routes. The
 * GET refreshes cached configuration first and returns null if the refresh fails or the read
 * throws. PUT and POST deserialize a JSON string body and report the save as status 200 or 500.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class ConnectorsConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<ConnectorsConfigController> _logger;

        public ConnectorsConfigController(IConfigurationService configurationService, ILogger<ConnectorsConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // GET api/[controller]
        // GET api/[controller]/GetConnectorsConfig
        [HttpGet]
        [HttpGet("GetConnectorsConfig")]
        public ConnectorsConfig GetConnectorsConfig()
        {
            // A false refresh result skips the read entirely, is logged as an error and falls
            // through to the final return of null.
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetConnectorsConfigValuesFromRegistry();
                }
                catch (Exception ex)
                {
                    // A read that throws is logged with its exception and returns null, the same
                    // result as a failed refresh.
                    _logger.LogError(ex, "GetConnectorsConfig Exception");
                    return null;
                }
            }
            else
            {
                _logger.LogError("GetConnectorsConfig UpdateConfig returned false");
            }

            return null;
        }

        // PUT/POST: api/[controller]
        // PUT/POST: api/[controller]/UpdateConnectorsConfig
        [HttpPut]
        [HttpPost]
        [HttpPut("UpdateConnectorsConfig")]
        [HttpPost("UpdateConnectorsConfig")]
        public HttpResponseMessage UpdateConnectorsConfig([FromBody]string value)
        {
            try
            {
                // The body is a JSON string parsed here rather than by model binding. A parse
                // failure is caught below and returned as 500.
                var connectorConfig = SafeJsonConverter.Deserialize<ConnectorsConfig>(value);

                // No validator. Assuming well-formed data is passed and will just save it
                if (_configurationService.SetConnectorsConfigValuesInRegistry(connectorConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    // A false result from the service is returned as 500 without a log entry,
                    // unlike the exception path.
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateConnectorsConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
