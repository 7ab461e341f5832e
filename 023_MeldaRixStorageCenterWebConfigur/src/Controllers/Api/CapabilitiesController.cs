/*
 * Returns the capabilities reported by the injected capability service on a plain GET to the
 * controller route. Unlike the configuration controllers, it carries no
 * ConfigServiceAuthentication attribute and is marked ApiController.
 */
using Microsoft.AspNetCore.Mvc;
using MeldaRix.Libraries.Enums;
using MeldaRix.StorageCenter.Web.Configuration.Services.Capabilities;
using System;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Web.Configuration.Controllers.Api
{
    [Route("api/[controller]")]
    [ApiController]
    public class CapabilitiesController : ControllerBase
    {
        private readonly ICapabilityService _capabilityService;

        public CapabilitiesController(ICapabilityService capabilityService)
        {
            _capabilityService = capabilityService ?? throw new ArgumentNullException(nameof(capabilityService));
        }

        [HttpGet]
        public IEnumerable<ConfigServiceCapability> Get()
        {
            return _capabilityService.GetCapabilities();
        }
    }
}
