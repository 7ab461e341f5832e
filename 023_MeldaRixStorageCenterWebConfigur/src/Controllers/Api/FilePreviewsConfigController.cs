/*
 * Reads and saves file preview settings stored in writable WopiServerOptions. A GET refreshes
 * cached configuration and then converts the current options to the API model. A save deserializes
 * the body and strips any discovery trust fields the client sent. When an OWA URL is present, it
 * asks the pre-flight check service to validate discovery for the resolved preview provider, and a
 * failed check returns 400 with the check's description. Only after that are the options updated,
 * together with the addresses the check approved.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class FilePreviewsConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<FilePreviewsConfigController> _logger;
        private readonly IWritableOptions<WopiServerOptions> _wopiOptions;
        private readonly IPreFlightCheckService _preFlightCheckService;

        public FilePreviewsConfigController(IConfigurationService configurationService, ILogger<FilePreviewsConfigController> logger, IWritableOptions<WopiServerOptions> wopiOptions, IPreFlightCheckService preFlightCheckService)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _wopiOptions = wopiOptions;
            _preFlightCheckService = preFlightCheckService ?? throw new ArgumentNullException(nameof(preFlightCheckService));
        }

        // GET api/[controller]
        // GET api/[controller]/GetFilePreviewsConfig
        [HttpGet]
        [HttpGet("GetFilePreviewsConfig")]
        public FilePreviewsConfig GetFilePreviewsConfig()
        {
            // Before reading the configuration, update the cached values to make sure
            // we got the values from the _correct_ place
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    // Values come from the writable options rather than the configuration service.
                    // The refresh above is what makes them current.
                    return _wopiOptions.Value.ToV5ApiModel();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "GetFilePreviewsConfig Exception");
                    return null;
                }
            }
            else
            {
                _logger.LogError("GetFilePreviewsConfig UpdateConfig returned false");
            }

            return null;
        }

        // PUT/POST: api/[controller]
        // PUT/POST: api/[controller]/UpdateFilePreviewsConfig
        [HttpPut]
        [HttpPost]
        [HttpPut("UpdateFilePreviewsConfig")]
        [HttpPost("UpdateFilePreviewsConfig")]
        public HttpResponseMessage UpdateFilePreviewsConfig([FromBody]string value)
        {
            // Parsing sits outside any try, so an exception from it or from the discovery check is
            // not caught by this method.
            var config = SafeJsonConverter.Deserialize<FilePreviewsConfig>(value);
            // Discovery trust is runtime-only; never persist client-supplied discovery trust material.
            if (config is not null)
            {
                // These fields are cleared even when the client set them, so the only trust data
                // passed on is what the validation below produces.
                config.approvedDiscoveryUrl = null;
                config.approvedDiscoveryAddresses = null;
                config.approvedDiscoveryRevision = null;
            }

            // Stays null when no OWA URL is given, so UpdateFrom receives null rather than an
            // empty array in that case.
            string[] approvedAddresses = null;
            if (!string.IsNullOrEmpty(config?.owaUrl))
            {
                // The provider named in the body is resolved to its configuration value first, so
                // the discovery check matches the provider being saved.
                var providerConfigValue = PreviewProviderConstants.ResolveProvider(config.previewProvider);
                var validation = _preFlightCheckService.ValidateDiscoveryForProviderConfig(config.owaUrl, providerConfigValue);
                if (!validation.Success)
                {
                    // Only the numeric status is logged, while the human-readable description goes
                    // back to the client in the 400 body.
                    _logger.LogError("{Operation} validation failed. Status code: {StatusCode}", nameof(UpdateFilePreviewsConfig), validation.OWAStatusCode);
                    return new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent(validation.OWAStatusDescription),
                    };
                }

                // A successful check with no addresses becomes an empty array, which keeps it
                // distinct from the null used when no URL was validated.
                approvedAddresses = validation.ApprovedDiscoveryAddresses ?? Array.Empty<string>();
            }

            if (_wopiOptions.UpdateFrom(config, approvedAddresses))
            {
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            else
            {
                _logger.LogError("GetFilePreviewsConfig saving returned False");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
