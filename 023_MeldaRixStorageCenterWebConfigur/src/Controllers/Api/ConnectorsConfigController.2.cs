/*
 * Exposes the connectors configuration over HTTP. A read returns the values that the configuration
 * service fetches from the registry, but only after UpdateConfigUtils.UpdateConfig returns true. A
 * write parses a JSON body and hands the result to the same service to store, without calling
 * UpdateConfig first. Failures never leave either action: they are logged and become null or an
 * InternalServerError message.
 */
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class ConnectorsConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<ConnectorsConfigController> _logger;

        /// <summary>
        /// Both dependencies are required. A null argument throws ArgumentNullException at
        /// construction, so an action never runs with a missing service or logger.
        /// </summary>
        public ConnectorsConfigController(IConfigurationService configurationService, ILogger<ConnectorsConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region ConnectorsConfig

        /// <summary>
        /// Having both the bare and the named attribute lets a GET on api/ConnectorsConfig or on
        /// api/ConnectorsConfig/GetConnectorsConfig reach this action.
        /// </summary>
        [HttpGet]
        [HttpGet(nameof(GetConnectorsConfig))]
        public ConnectorsConfig GetConnectorsConfig()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetConnectorsConfigValuesFromRegistry();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetConnectorsConfig Exception");
                }
            }
            else
            {
                _logger.LogError( "GetConnectorsConfig UpdateConfig returned false");
            }
            // Reached when UpdateConfig returns false or the registry read throws. ASP.NET Core's
            // default formatters send a null result as 204 No Content.
            return null;
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateConnectorsConfig))]
        [HttpPost(nameof(UpdateConnectorsConfig))]
        public HttpResponseMessage UpdateConnectorsConfig([FromBody] string value)
        {
            try
            {
                var connectorConfig = SafeJsonConverter.Deserialize<ConnectorsConfig>(value);
                if (_configurationService.SetConnectorsConfigValuesInRegistry(connectorConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }

                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateConnectorsConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        #endregion
    }
}
