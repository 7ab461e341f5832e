/*
 * Serves the connector's capability list as an OData feed. The feed is built once, on the first
 * request, and kept in a static field, so every request and controller instance gets the same
 * object. Most entries reflect conditions at that first build: control plane presence, the direct
 * link option and the copy check. Only the CICO entry is added or removed on each request,
 * according to the current ICicoUtility state.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModelContext = MeldaRix.Api.Models.ODataContext;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class CapabilitiesController : ControllerBase
    {
        /// <summary>
        /// Static, so it outlives each controller instance and every request reads it. Its OData
        /// context is taken from the URL of whichever request built it first.
        /// </summary>
        private static ODataFeed<Capability> _feed;
        private readonly ICicoUtility _cicoUtility;
        private readonly ICapabilitiesService _capabilitiesService;
        private readonly IOptionsSnapshot<NetworkShareConnectorOptions> _options;

        public CapabilitiesController(ICicoUtility cicoUtility, ICapabilitiesService capabilitiesService, IOptionsSnapshot<NetworkShareConnectorOptions> options)
        {
            _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
            _capabilitiesService = capabilitiesService ?? throw new ArgumentNullException(nameof(capabilitiesService));
            _options = options;
        }

        [HttpGet]
        [Route("~/v3/capabilities")]
        public async Task<ODataFeed<Capability>> Get()
        {
            return await GetFeed();
        }

        private async Task<ODataFeed<Capability>> GetFeed()
        {
            // Lazy build: only the first call runs PopulateCapability, and later calls reuse the
            // stored feed.
            if (_feed == null)
            {
                await PopulateCapability();
            }

            // The feed itself is changed here, so the change is seen by all later requests. If
            // CICO is enabled, the Any check keeps the entry from being added twice. If CICO is
            // later disabled, RemoveAll strips it again.
            if (_cicoUtility.IsCICOEnabled())
            {
                if (!_feed.Feed.Any(x => x.Name == Api.Models.CapabilityName.CICO))
                {
                    _feed.Feed.Add(new Api.Models.Capability(Api.Models.CapabilityName.CICO));
                }
            }
            else
            {
                _feed.Feed.RemoveAll(x => x.Name == Api.Models.CapabilityName.CICO);
            }

            return _feed;
        }

        private async Task PopulateCapability()
        {
            // The context URI comes from the encoded URL of the request that triggers the build.
            var context = new ModelContext(new Uri(Request.GetEncodedUrl()), null);
            // These base entries are always present. Search is limited to "self" as its scoped
            // host or provider.
            var capabilities = new List<Capability>
            {
                new Capability(Api.Models.CapabilityName.ACLManagement),
                new Capability(Api.Models.CapabilityName.CreateFolder),
                new Capability(Api.Models.CapabilityName.DeletePermanent),
                new Capability(Api.Models.CapabilityName.LockUnlock),
                new Capability(Api.Models.CapabilityName.Preview),
                new Capability(Api.Models.CapabilityName.Preview2),
                new Capability(Api.Models.CapabilityName.Search) { ScopedHostsAndProviders = new List<string>{"self"} },
            };

            if (Libraries.StorageCenter.OnPremise.HasControlPlane())
            {
                // GetAllCounts is offered only for the "Folder" data type.
                capabilities.Add(new Capability(Api.Models.CapabilityName.GetAllCounts) { SupportedDataTypes=new List<string>{ "Folder" } });
            }

            // The options snapshot is read only during this one-time build. A later change to
            // DirectLinkType does not affect the cached feed.
            if (_options.Value.DirectLinkType != DirectLinkType.Client)
            {
                capabilities.Add(new Api.Models.Capability(Api.Models.CapabilityName.WopiEndpoints));
            }            

            // A true result adds all three of the following capabilities together, and a false
            // result adds none of them.
            if (await _capabilitiesService.CanCopyToSF())
            {
                capabilities.Add(new Api.Models.Capability(Api.Models.CapabilityName.FavoriteCreatePermanent));
                capabilities.Add(new Api.Models.Capability(Api.Models.CapabilityName.BulkMetadataOnDirectorySelection));
                capabilities.Add(new Api.Models.Capability(Api.Models.CapabilityName.ToolLogging));
            }

            capabilities.Add(new Api.Models.Capability(Api.Models.CapabilityName.MeldaRixSuggestion));

            // The static field is assigned only once the list is complete.
            _feed = new ODataFeed<Capability>(capabilities, "Capabilities", context);
        }
    }
}
