/*
 * Reads and writes the file preview settings, which are held in writable WopiServerOptions rather
 * than fetched from the configuration service. A read still needs UpdateConfigUtils.UpdateConfig,
 * called with the configuration service, to return true before it converts the current options to
 * the V5 API model. A write parses the JSON body into a FilePreviewsConfig and applies it through
 * UpdateFrom, which maps true to OK and false to InternalServerError.
 */
using System;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;


namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class FilePreviewsConfigController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<FilePreviewsConfigController> _logger;
        private readonly IWritableOptions<WopiServerOptions> _wopiOptions;

        public FilePreviewsConfigController(IConfigurationService configurationService, ILogger<FilePreviewsConfigController> logger, IWritableOptions<WopiServerOptions> wopiOptions)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _wopiOptions = wopiOptions;
        }

        #region V5 FilePreviewsConfig

        /// <summary>
        /// A GET on api/FilePreviewsConfig or on api/FilePreviewsConfig/GetFilePreviewsConfig
        /// reaches this action.
        /// </summary>
        [HttpGet]
        [HttpGet(nameof(GetFilePreviewsConfig))]
        public FilePreviewsConfig GetFilePreviewsConfig()
        {
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    // Value is read on each request rather than kept in the controller. A throw
                    // from it or from ToV5ApiModel is logged, and the method then returns null.
                    return _wopiOptions.Value.ToV5ApiModel();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "GetFilePreviewsConfig Exception");
                }
            }
            else
            {
                _logger.LogError("GetFilePreviewsConfig UpdateConfig returned false");
            }
            return null;
        }

        [HttpPut]
        [HttpPost]
        [HttpPut(nameof(UpdateFilePreviewsConfig))]
        [HttpPost(nameof(UpdateFilePreviewsConfig))]
        public HttpResponseMessage UpdateFilePreviewsConfig([FromBody] string value)
        {
            // There is no try block in this action, so an exception from parsing or from
            // UpdateFrom leaves the method instead of being logged here.
            var previewsConfig = SafeJsonConverter.Deserialize<FilePreviewsConfig>(value);
            if (_wopiOptions.UpdateFrom(previewsConfig))
            {
                return new HttpResponseMessage(HttpStatusCode.OK);
            }

            _logger.LogError("GetFilePreviewsConfig saving returned False");
            return new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }

        #endregion
    }
}
