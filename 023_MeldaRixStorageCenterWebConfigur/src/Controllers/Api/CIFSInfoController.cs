/*
 * Serves the CIFS connector entries kept by the configuration service. It handles reads of one
 * connector by id or of the whole list, saves of one connector or of a list from a JSON string
 * body, and deletion by id. Reads first call UpdateConfigUtils.UpdateConfig and return null if
 * that fails or the service throws. Writes and the delete skip the refresh and report 200 or 500
 * in an HttpResponseMessage. Every action is routed both at the bare controller path and at a
 * named sub-route, behind ConfigServiceAuthentication.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Common;
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Configuration.Infrastructure;
using MeldaRix.StorageCenter.Web.Configuration.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [ConfigServiceAuthentication]
    [Route("api/[controller]")]
    public class CIFSInfoController : ControllerBase
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CIFSInfoController> _logger;

        public CIFSInfoController(IConfigurationService configurationService, ILogger<CIFSInfoController> logger)
        {
            _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // GET api/[controller]/{id}
        // GET api/[controller]/GetCIFSConnector/{id}
        [HttpGet("{id}")]
        [HttpGet("GetCIFSConnector/{id}")]
        public CIFSInfo GetCIFSConnector(string id)
        {
            // Refreshing cached configuration gates the registry read. A false result is logged as
            // an error and the method returns null.
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    // The id comes straight from the route segment and is passed as is to the
                    // registry lookup.
                    return _configurationService.GetCifsConnectorFromRegistry(id);
                }
                catch (Exception ex)
                {
                    // An exception from the lookup is logged and turned into null, which looks the
                    // same to the caller as a failed refresh.
                    _logger.LogError(ex, "GetCIFSConnector Exception");
                    return null;
                }
            }
            else
            {
                _logger.LogError("GetCIFSConnector UpdateConfig returned false");
            }

            return null;
        }

        // GET api/[controller]
        // GET api/[controller]/GetCIFSConnectors
        [HttpGet]
        [HttpGet("GetCIFSConnectors")]
        public List<CIFSInfo> GetCIFSConnectors()
        {
            // Uses the same refresh-then-read pattern as GetCIFSConnector. A null result here
            // means either a failed refresh or an exception, not an empty list.
            if (UpdateConfigUtils.UpdateConfig(_configurationService))
            {
                try
                {
                    return _configurationService.GetCifsConnectorsFromRegistry();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "GetCIFSConnectors Exception");
                    return null;
                }
            }
            else
            {
                _logger.LogError("GetCIFSConnectors UpdateConfig returned false");
            }

            return null;
        }

        // PUT/POST: api/[controller]/{id}
        // PUT/POST: api/[controller]/UpdateCIFSConnector/{id}
        [HttpPut("{id}")]
        [HttpPost("{id}")]
        [HttpPut("UpdateCIFSConnector/{id}")]
        [HttpPost("UpdateCIFSConnector/{id}")]
        public HttpResponseMessage UpdateCIFSConnector(string id, [FromBody]string value)
        {
            try
            {
                // The connector that gets saved is the one described in the body. A
                // deserialization failure falls into the catch and becomes status 500.
                var cifsConnectorInfo = SafeJsonConverter.Deserialize<CIFSInfo>(value);

                // No validator. Assuming well-formed data is passed and will just save it
                if (_configurationService.SetCifsConnectorInfoInRegistry(cifsConnectorInfo))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateCIFSConnector Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        // PUT/POST: api/[controller]
        // PUT/POST: api/[controller]/UpdateCIFSConnectors
        [HttpPut]
        [HttpPost]
        [HttpPut("UpdateCIFSConnectors")]
        [HttpPost("UpdateCIFSConnectors")]
        public HttpResponseMessage UpdateCIFSConnectors([FromBody]string value)
        {
            try
            {
                // The body must be a JSON array of connectors. The whole list goes to the service
                // in one call, and its single boolean decides the status.
                var cifsConnectorsInfo = SafeJsonConverter.Deserialize<List<CIFSInfo>>(value);

                // No validator. Assuming well-formed data is passed and will just save it
                if (_configurationService.SetCifsConnectorsInfoInRegistry(cifsConnectorsInfo))
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateCIFSConnectors Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }

        // DELETE api/[controller]/{id}
        // DELETE api/[controller]/DeleteCIFSConnector/{id}
        [HttpDelete("{id}")]
        [HttpDelete("DeleteCIFSConnector/{id}")]
        public HttpResponseMessage DeleteCIFSConnector(string id)
        {
            try
            {
                // A false result from the service is reported as 500, the same as an exception, so
                // a client cannot tell the two apart by status.
                var ret = _configurationService.DeleteCifsConnectorFromRegistry(id);
                if (ret)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError);
                }
            }
            catch (Exception ex)
            {
                // Only the exception path is logged; a plain false result returns 500 without a
                // log entry.
                _logger.LogError(ex, "DeleteCIFSConnector Exception");
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
        }
    }
}
