using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using DocumentumConnector.Util;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using OnPremise = MeldaRix.Libraries.StorageCenter.OnPremise;

namespace DocumentumConnector.Controllers
{
    /// <summary>
    /// Represents the /Capabilities endpoint, which is used as a capabilities document for MeldaRix.
    /// </summary>
    public class CapabilitiesController : ApiController
    {
        /// <summary>
        /// Built once and cached for the life of the process, so its context URL comes from
        /// whichever request arrived first. There is no lock, so concurrent first calls may each
        /// build a feed.
        /// </summary>
        private static ODataFeed<Capability> feed;

        /// <summary>
        /// This API returns the capabilities of a MeldaRix storage connector.
        /// </summary>
        /// <returns>The configured <see cref="Capability" /> instances for MeldaRix.</returns>
        public ODataFeed<Capability> Get() => GetFeed();
        
        public static ODataFeed<Capability> GetFeed()
        {
            if (feed != null)
            {
                return feed;
            }
            var publicLayerUrl = HttpContext.Current.Request.Url;
            var publicLayerContext = new ODataContext(publicLayerUrl);

            // Build initial list
            var requestedCapabilities = new List<Capability>
                {
                    new Capability(CapabilityName.Properties),
                    new Capability(CapabilityName.Browse),
                    new Capability(CapabilityName.Download),
                    new Capability(CapabilityName.Upload),
                    new Capability(CapabilityName.Move)
                };

            // Copy is offered for folders only, and only with a control plane and no proxy
            // service.
            if (OnPremise.HasControlPlane() && !OnPremise.IsRZEnabled())
            {
                requestedCapabilities.Add(new Capability(CapabilityName.Copy) { SupportedDataTypes = new List<string> { "Folder" } });
            }
            feed = new ODataFeed<Capability>(requestedCapabilities, "Capabilities", publicLayerContext);
            return feed;
        }
    }
}
