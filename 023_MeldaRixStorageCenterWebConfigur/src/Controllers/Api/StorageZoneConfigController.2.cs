/*
 * Serves the whole storage zone configuration as one object and accepts a full replacement of it.
 * GET refreshes through UpdateConfigUtils.UpdateConfig, then builds a StorageZoneConfig from a
 * series of IConfigurationService reads plus the WOPI server options converted to the API model. A
 * false refresh or any exception gives null. POST and PUT deserialize the body's JSON text and
 * pass the object to SetAllConfigInRegistry, returning 200 or 500. The controller-name route and
 * api/StroageZoneConfig both lead to the same actions.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.Common;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/StroageZoneConfig")]
    [ConfigServiceAuthentication]
    public class StorageZoneConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<StorageZoneConfigController> _logger;
        /// <summary>
        /// The options container is read only when GetAllConfigFromRegistry fills the on-premises
        /// previews setting from its WopiServer value.
        /// </summary>
        private readonly ProductOptionsWriterContainer _options;
        public StorageZoneConfigController(IConfigurationService configurationService, ILogger<StorageZoneConfigController> logger, ProductOptionsWriterContainer options)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options;
        }

        [HttpGet]
        [HttpGet("GetStroageZoneConfig")]
        [HttpGet("GetStorageZoneConfig")]
        public StorageZoneConfig GetStorageZoneConfig()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return GetAllConfigFromRegistry();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"GetStorageZoneConfig Exception");
                }
            }
            else
            {
                _logger.LogError("GetStorageZoneConfig UpdateConfig returned false");
            }

            return null;
        }

        [HttpPost]
        [HttpPut]
        [HttpPost("UpdateStroageZoneConfig")]
        [HttpPut("UpdateStroageZoneConfig")]

        [HttpPost("UpdateStorageZoneConfig")]
        [HttpPut("UpdateStorageZoneConfig")]
        public HttpResponseMessage UpdateStorageZoneConfig([FromBody] string value)
        {

            try
            {

                // value carries the full configuration as JSON text. A malformed body throws here
                // and becomes a 500 in the catch below.
                StorageZoneConfig storageZoneConfig = SafeJsonConverter.Deserialize<StorageZoneConfig>(value);

                if (_configurationService.SetAllConfigInRegistry(storageZoneConfig))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    _logger.LogError("UpdateStorageZoneConfig saving returned False");
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"UpdateStorageZoneConfig Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Each property gets its own service call. SCCIFSConfig and cifsConfig, and
        /// SCSharePointConfig and sharepointConfig, come from separate calls to the same getter.
        /// Any getter that throws aborts the whole build, and GetStorageZoneConfig then logs the
        /// exception and returns null.
        /// </summary>
        private StorageZoneConfig GetAllConfigFromRegistry()
        {
            var storageZoneConfig = new StorageZoneConfig
            {
                ZoneConfig = _configurationService.GetSCConfigValuesFromRegistry(),
                storageCenters = _configurationService.GetStorageCentersFromRegistry(),
                queueSDKServers = _configurationService.GetQueueServersFromRegistry(),
                SCCIFSConfig = _configurationService.GetCifsConfigFromOptions(),
                SCSharePointConfig = _configurationService.GetSharePointConfigValuesFromRegistry(),
                connectorsConfig = _configurationService.GetConnectorsConfigValuesFromRegistry(),
                cifsConfig = _configurationService.GetCifsConfigFromOptions(),
                sharepointConfig = _configurationService.GetSharePointConfigValuesFromRegistry(),
                cifsConnectors = _configurationService.GetCifsConnectorsFromRegistry(),
                sharepointConnectors = _configurationService.GetSharePointConnectorsFromRegistry(),
                cloudStorageUploaderConfig = _configurationService.GetCloudStorageUploaderSvcConfigValuesFromRegistry(),
                onpremPreviewsConfig = _options.WopiServer.Value.ToV5ApiModel()
            };

            return storageZoneConfig;
        }
    }
}
