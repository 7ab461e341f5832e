/*
 * Reads and writes the SharePoint configuration block through the configuration service. A read
 * goes ahead only when UpdateConfigUtils.UpdateConfig returns true, and it returns null after
 * logging when that call fails or the registry read throws. A write parses the JSON body and
 * stores it. It logs separate messages for a false result and for an exception, so the log shows
 * which one led to InternalServerError.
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
    public class SharePointConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<SharePointConfigController> _logger;

        /// <summary>
        /// A null dependency throws ArgumentNullException here, so no action ever sees a missing
        /// service or logger.
        /// </summary>
        public SharePointConfigController(IConfigurationService configurationService, ILogger<SharePointConfigController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region SharePointConfig

        /// <summary>
        /// Only the named template is declared, so a GET must target
        /// api/SharePointConfig/GetSharePointConfig. No action in this class handles a GET on the
        /// base route.
        /// </summary>
        [HttpGet("GetSharePointConfig")]
        public SharePointConfig GetSharePointConfig()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetSharePointConfigValuesFromRegistry();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, $"GetSharePointConfig Exception");
                }
            }
            else
            {
                _logger.LogError( "GetSharePointConfig UpdateConfig returned false");
            }
            // The shared exit for a failed UpdateConfig and for a caught exception. The default
            // formatters send the null as 204 No Content.
            return null;
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateSharePointConfig))]
        [HttpPost(nameof(UpdateSharePointConfig))]
        public HttpResponseMessage UpdateSharePointConfig([FromBody] string value)
        {
            try
            {
                // The parsed SharePointConfig is passed straight to the service. A malformed body
                // throws into the catch below, which logs it and returns InternalServerError.
                var previewsConfig = SafeJsonConverter.Deserialize<SharePointConfig>(value);
                if (_configurationService.SetSharePointConfigValuesInRegistry(previewsConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateSharePointConfig saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"UpdateSharePointConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
        #endregion
    }
}
