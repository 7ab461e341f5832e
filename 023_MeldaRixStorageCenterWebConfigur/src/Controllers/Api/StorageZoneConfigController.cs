/*
 * Exposes the storage zone configuration as an HTTP API guarded by ConfigServiceAuthentication.
 * GET first runs UpdateConfigUtils.UpdateConfig and then builds a StorageZoneConfig from the
 * configuration service's registry and options getters; it returns null if the update reports
 * false or any getter throws. PUT and POST take the serialized config as a string, clear the
 * preview discovery fields, and pass the object to SetAllConfigInRegistry, mapping the outcome to
 * OK or InternalServerError.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    /// <summary>
    /// Both route attributes apply, so every action answers under api/StorageZoneConfig and under
    /// the api/StroageZoneConfig spelling. The HTTP method attributes below add matching sub-paths
    /// under both prefixes.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Route("api/StroageZoneConfig")]
    [ConfigServiceAuthentication]
    public class StorageZoneConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<StorageZoneConfigController> _logger;
        private readonly ProductOptionsWriterContainer _options;
        /// <summary>
        /// A null configuration service or logger throws ArgumentNullException here.
        /// </summary>
        public StorageZoneConfigController(IConfigurationService configurationService, ILogger<StorageZoneConfigController> logger, ProductOptionsWriterContainer options)
        {
            _configurationService = configurationService
                ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger
                ?? throw new ArgumentNullException(nameof(logger));
            _options     = options;
        }


        /// <summary>
        /// Get StroageZone Config
        /// </summary>
        /// <returns>StorageZoneConfig</returns>
        // GET api/StroageZoneConfig
        [HttpGet]
        [HttpGet("GetStroageZoneConfig")]
        [HttpGet("GetStorageZoneConfig")]
        public StorageCenter.Common.Configuration.StorageZoneConfig GetStorageZoneConfig()
        {
            // Reading proceeds only after this update succeeds; on false, the method logs and
            // returns null without touching the registry getters.
            if (!Utils.UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                _logger.LogError("GetStorageZoneConfig UpdateConfig returned false");
                return null;
            }


            try
            {
                // Any exception from the getters is caught below, logged, and turned into a null
                // result.
                return GetAllConfigFromRegistry();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetStorageZoneConfig Exception");

            }
            return null;
        }


        /// <summary>
        /// Update StorageZone Config information in the Registry.  Updates all Fields. Takes the serialized StorageZoneConfig as body
        /// </summary>
        /// <param name="value"> serialized StorageZoneConfig</param>
        // PUT api/StorageZoneConfig
        [HttpPut]
        [HttpPut("UpdateStroageZoneConfig")]
        [HttpPut("UpdateStorageZoneConfig")]
        [HttpPost]
        [HttpPost("UpdateStroageZoneConfig")]
        [HttpPost("UpdateStorageZoneConfig")]
        public HttpResponseMessage UpdateStorageZoneConfig([FromBody] string value)
        {
            try
            {
                // The body is a string holding JSON, so it is deserialized a second time here. A
                // null result flows on to SetAllConfigInRegistry unchanged, because the previews
                // step below uses a null-conditional access.
                StorageCenter.Common.Configuration.StorageZoneConfig deserializedValue = Libraries.Common.SafeJsonConverter.Deserialize<StorageCenter.Common.Configuration.StorageZoneConfig>(value);

                // UI can't handle discovery results, so this field is ignored and overwritten with null.
                var previews = deserializedValue?.onpremPreviewsConfig;
                if (previews is not null)
                {
                    previews.approvedDiscoveryUrl = null;
                    previews.approvedDiscoveryAddresses = null;
                    previews.approvedDiscoveryRevision = null;
                }

                // A false result and an exception both end in InternalServerError; only the log
                // text tells them apart.
                var result = _configurationService.SetAllConfigInRegistry(deserializedValue);
                if (result)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                _logger.LogError("UpdateStorageZoneConfig saving returned False");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateStorageZoneConfig Exception");
            }
            return new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }

        /// <summary>
        /// Every field comes from a separate getter call, and any exception propagates to
        /// GetStorageZoneConfig.
        /// </summary>
        private StorageCenter.Common.Configuration.StorageZoneConfig GetAllConfigFromRegistry()
        {
            // The CIFS and SharePoint getters are each called twice, to fill the older and newer
            // fields. Previews come from the WopiServer options, mapped through ToV5ApiModel,
            // rather than from the registry.
            return new StorageCenter.Common.Configuration.StorageZoneConfig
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
                onpremPreviewsConfig = StorageCenter.Common.Configuration.ModelMappers.ToV5ApiModel(_options.WopiServer.Value)
            };
        }
    }
}
